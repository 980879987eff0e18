#!/usr/bin/env bash
# Builds PC Deployment Toolkit and its tests, then runs every test under Mono inside Xvfb, with
# stubs/bin first on PATH, libuser32.so on LD_LIBRARY_PATH and HOME on a new folder (see README.md).
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/tests/PCDeploymentGUI.Tests" -nologo -v quiet -clp:ErrorsOnly
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
cc -shared -fPIC -o "$root/stubs/libuser32.so" "$root/stubs/user32.c"

export HOME=$(mktemp -d)
mkdir -p "$HOME/Desktop" "$HOME/Pictures"
export PATH="$root/stubs/bin:$PATH"
export LD_LIBRARY_PATH="$root/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
xvfb-run -a mono "$runner" "$root/tests/PCDeploymentGUI.Tests/bin/Debug/net48/PCDeploymentGUI.Tests.dll" -parallel none -xml "$HOME/results.xml"
python3 - "$HOME/results.xml" <<'PY'
import sys, xml.etree.ElementTree as tree
run = tree.parse(sys.argv[1]).getroot().find("assembly")
print(f"Tests: {int(run.get('passed'))} passed, {int(run.get('failed'))} failed")
PY
