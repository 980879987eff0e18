#!/usr/bin/env bash
# Starts PC Deployment Toolkit on this machine with the stand-ins of stubs/ (see README.md):
# the Supabase stand-in serves the sample catalog, stubs/bin stands in for PowerShell, winget,
# msiexec and shutdown, and libuser32.so for user32.dll. Without a display: xvfb-run -a stubs/start.sh
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
export PCDEPLOY_STUBS_LOG="${PCDEPLOY_STUBS_LOG:-/tmp/pcdeploy-stubs}"
mkdir -p "$HOME/Desktop" "$HOME/Pictures"  # as every Windows user profile has them

dotnet build "$root/src/PCDeploymentGUI.csproj" -c Release -nologo -v quiet -clp:ErrorsOnly
cc -shared -fPIC -o "$root/stubs/libuser32.so" "$root/stubs/user32.c"

python3 "$root/stubs/supabase.py" &
supabase=$!
trap 'kill $supabase' EXIT

export PATH="$root/stubs/bin:$PATH"
export LD_LIBRARY_PATH="$root/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
echo "The stand-ins log to $PCDEPLOY_STUBS_LOG"
mono "$root/src/bin/Release/net48/PCDeploymentGUI.exe"
