#!/usr/bin/env bash
# Starts the launcher window against the sample game and the stand-in update server, both on this
# machine. The sample is laid out in $REDUX_SAMPLE_DIR (default /tmp/redux-sample), which later
# starts reuse, so a run with REDUX_SAMPLE_VERSION=1.0.0 followed by one with the default 1.1.0
# shows an update. Further arguments (such as --headless --log FILE) go to the launcher.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/UpdateServer/UpdateServer.csproj" -nologo -v q
dotnet build "$here/Game/Game.csproj" -nologo -v q
dir=${REDUX_SAMPLE_DIR:-/tmp/redux-sample}
rm -rf "$dir/game" "$dir/edition"
mkdir -p "$dir"
cp -r "$here/sample/game" "$here/sample/edition" "$dir/"
cp "$here/Game/bin/Debug/net48/Interplanetary.exe" "$dir/game/"
cp "$here/Game/bin/Debug/net48/Interplanetary.exe" "$dir/edition/"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
export MONO_IOMAP=all
mono "$here/UpdateServer/bin/Debug/net48/UpdateServer.exe" --game "$dir/game" --edition "$dir/edition" \
    --version "${REDUX_SAMPLE_VERSION:-1.1.0}" --notes "$here/sample/notes.json" --port "$port" &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
mono "$here/../src/bin/Debug/net48/Redux.Launcher.exe" --vanilla "$dir/game" \
    --redux "$dir/Interplanetary Redux" --update-url "http://127.0.0.1:$port/" "$@"
