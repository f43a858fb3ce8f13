#!/bin/bash
# Builds everything, lays out the Windows stand-ins (stubs/windows/setup.sh) and runs every test
# project under tests/ with the xunit console runner under Mono, inside a fresh Xvfb.
# The last line is "N passed, N failed"; the exit code is non-zero when a test fails.
set -e
cd "$(dirname "$0")/.."
dotnet build all.slnx -nologo -v q
bash stubs/windows/setup.sh
# Mono's X input method support can crash in XFilterEvent when dialogs open and close quickly.
export MONO_WINFORMS_XIM_STYLE=disabled MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/windows${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
display=$(mktemp)
Xvfb -displayfd 3 -noreset -screen 0 1280x1024x24 3>"$display" 2>/dev/null &
xvfb=$!
trap 'kill $xvfb; rm -f "$display"' EXIT
while [ ! -s "$display" ]; do sleep 0.1; done
export DISPLAY=":$(cat "$display")"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
# A fresh user profile: the add-in keeps its settings in Mono's per-user registry (~/.mono/registry).
export HOME="$(mktemp -d)"
passed=0 failed=0
for project in tests/*/*.csproj; do
    name=$(basename "$project" .csproj)
    out=$(mono "$runner" "$(dirname "$project")/bin/Debug/$name.dll" -parallel none 2>&1) || true
    echo "$out"
    summary=$(echo "$out" | grep -E "^ *$name +Total:" || echo "Total: 0, Errors: 1, Failed: 0, Skipped: 0")
    read total errors fails skipped < <(echo "$summary" | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/')
    passed=$((passed + total - fails - skipped))
    failed=$((failed + errors + fails))
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
