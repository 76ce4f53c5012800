#!/usr/bin/env bash
# Builds the add-in, the stand-ins and the tests, then runs all tests under Mono and Xvfb.
# HOME points at a temporary folder, so Diag's file, api.json and Mono's registry stay there.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)"
unset XDG_CONFIG_HOME
trap 'rm -rf "$HOME"' EXIT
xvfb-run -a mono "$runner" bin/tests/Tests.dll -noshadow -parallel none
