#!/usr/bin/env bash
# Builds the add-in, the stand-ins and the tests, then runs all tests under Mono and Xvfb.
# HOME points at a temporary folder, so Diag's file, api.json and Mono's registry stay there.
# The viewer stand-in runs for the tests and is ended by its process id afterwards.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)"
export TMPDIR="$HOME/tmp"
mkdir "$TMPDIR"
unset XDG_CONFIG_HOME
mono "bin/QUADATO E-Rechnung.exe" --api > "$HOME/viewer.log" 2>&1 &
viewer=$!
trap 'set +e; kill $viewer; wait $viewer 2>/dev/null; rm -rf "$HOME"' EXIT
for i in $(seq 60); do [ -s "$HOME/.config/CYRIVEX/E-Rechnung/api.json" ] && break; sleep 0.5; done
xvfb-run -a mono "$runner" bin/tests/Tests.dll -noshadow -parallel none
