#!/usr/bin/env bash
# Starts the launcher the way a user does, against the stand-ins in this folder: builds it, lays out
# a game folder (run/game) holding the executable and a launcher.ini that points at the stand-in
# update server with its pin, starts that server (server.py) in the background with a release made
# from client/ plus the stand-in Main.exe (Main.cs), and runs the launcher under Mono, on the
# display or under xvfb-run when there is none. PUBLISH=other/NorviNex.exe publishes another
# launcher build, so the launcher updates itself.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build NorviNex.csproj -c Release -o run/build -nologo -v q
rm -rf run/client && mkdir -p run/client run/game && cp -r stubs/client/. run/client/
mcs -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:run/client/Main.exe stubs/Main.cs
cp run/build/NorviNex.exe run/game/
rm -f run/game/launcher.ini
python3 stubs/server.py --client run/client --launcher "${PUBLISH:-run/game/NorviNex.exe}" --out run/server --ini run/game/launcher.ini &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; do kill -0 $server; sleep 0.3; done
# A self-update restarts the launcher as a new process: the server stays up until that one ends too.
run='mono run/game/NorviNex.exe; while pgrep -f "^[^ ]*mono[^ ]* [^ ]*run/game/NorviNex[.]exe" >/dev/null; do sleep 1; done'
if [ -n "${DISPLAY:-}" ]; then bash -c "$run"; else xvfb-run -a bash -c "$run"; fi
