#!/bin/bash
# Starts ThreadsWriter on this machine with its stand-ins (none of them is the product): the
# stand-in server for outside hosts (stubs/server, sample data stubs/server/data.json) and the
# setting that points the program at it. Arguments go to ThreadsWriter.exe. Without a display it
# runs on Xvfb.
set -e
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/src/ThreadsWriter.csproj" -nologo -v q >/dev/null
export MONO_IOMAP=all
# Stand-ins for the Windows programs the code starts (explorer.exe, notepad.exe, powershell.exe).
export PATH="$root/stubs/windows:$PATH"
# The stand-in AI command-line tool and its sign-in (stubs/codex), found through the program's own setting.
export THREADS_WRITER_CODEX="$root/stubs/codex/codex.exe"
# The stand-in Aside browser CLI (stubs/aside), where the program looks for it (LocalApplicationData under Mono).
install -Dm755 "$root/stubs/aside/aside.js" "${XDG_DATA_HOME:-$HOME/.local/share}/Aside/CLI/current/aside.exe"
run="$(mktemp -d)"
python3 "$root/stubs/server/server.py" --data "$root/stubs/server/data.json" --origin-file "$run/origin" >/dev/null &
server=$!; trap 'kill $server 2>/dev/null' EXIT
for i in $(seq 50); do [ -s "$run/origin" ] && break; sleep 0.1; done
export THREADS_WRITER_OUTSIDE="$(cat "$run/origin")"
# The stand-in Aside keeps the origin of its last call that had the setting: a shell's aside.exe reaches this server.
"${XDG_DATA_HOME:-$HOME/.local/share}/Aside/CLI/current/aside.exe" repl ""
exe="$root/src/bin/Debug/net48/ThreadsWriter.exe"
if [ -n "$DISPLAY" ]; then mono "$exe" "$@"; else xvfb-run -a -s "-screen 0 1400x900x24" mono "$exe" "$@"; fi
