#!/bin/bash
# Builds the plug-in, the stand-ins, the example and the tests, then runs the tests under Xvfb.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/receiver/ptyioctl.so stubs/receiver/ptyioctl.c -ldl
dotnet build example -v q
dotnet build tests -v q
set +e
LD_PRELOAD=$PWD/stubs/receiver/ptyioctl.so xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll -noappdomain | tee /tmp/rtk-tests.log
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\).*/echo $((\1 - \2 - \3)) passed, $((\2 + \3)) failed/p' /tmp/rtk-tests.log | sh
exit $status
