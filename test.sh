#!/usr/bin/env bash
# Builds everything in the solution and runs the xunit tests under Mono, inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build FiscalModule.slnx -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
MONO_IOMAP=all xvfb-run -a mono "$runner" bin/tests.dll -noshadow -parallel none "$@"
