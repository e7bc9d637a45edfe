#!/bin/bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono on a virtual display.
# Prints the runner's summary as "N passed, N failed".
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/ThreadsWriter.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/bin/Release/net48
export HOME="$(mktemp -d)" TMPDIR="$(mktemp -d)" MONO_IOMAP=all
# Stand-ins for the Windows programs the code starts (explorer.exe, notepad.exe, powershell.exe).
export PATH="$PWD/stubs/windows:$PATH"
# The stand-in AI command-line tool and its sign-in (stubs/codex), found through the program's own setting.
export THREADS_WRITER_CODEX="$PWD/stubs/codex/codex.exe"
# The stand-in Aside browser CLI (stubs/aside), where the program looks for it (LocalApplicationData under Mono).
install -Dm755 stubs/aside/aside.js "${XDG_DATA_HOME:-$HOME/.local/share}/Aside/CLI/current/aside.exe"
# The stand-in server for outside hosts, with the tests' data, and the setting that points the program at it.
python3 stubs/server/server.py --data tests/data/*.json --origin-file "$TMPDIR/origin" > /dev/null &
server=$!; trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do [ -s "$TMPDIR/origin" ] && break; sleep 0.1; done
export THREADS_WRITER_OUTSIDE="$(cat "$TMPDIR/origin")"
set +e
timeout 2400 xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" "$out/ThreadsWriter.Tests.dll" -noshadow -parallel none "$@" 2>&1 | tee "$out/test-log.txt"
code=${PIPESTATUS[0]}
set -e
line=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$out/test-log.txt" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$line"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$line")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$line"); skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$line")
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
exit $code
