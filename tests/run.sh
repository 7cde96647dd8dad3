#!/usr/bin/env bash
# Drives the built programs as a user would, under the X server that `make test` starts.
cd "$(dirname "$0")/.."
tmp=$(mktemp -d); pass=0; fail=0
export MONO_IOMAP=all ProgramFiles=$PWD/stubs PATH=$PWD/stubs:$PATH HOME=$tmp/家
mkdir "$HOME"
trayer --edge top --align left --widthtype pixel --width 100 --height 24 --SetDockType false --transparent false 2> /dev/null & trayer=$!
trap 'kill $trayer; rm -rf "$tmp"' EXIT

check() { if "${@:2}"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $1"; fi; }
poll() { for i in $(seq 75); do "$@" && return 0; sleep 0.2; done; return 1; }
windows() { xdotool search --onlyvisible --name '' | wc -l; }
more() { [ "$(windows)" -gt "$1" ]; }
said() { grep -qxF "$1" "$tmp/tray.out"; }
listening() { (: </dev/tcp/127.0.0.1/$1) 2>/dev/null; }
free_port() { local p; while p=$((20000 + RANDOM % 20000)); listening $p; do :; done; echo $p; }
ping() ( exec 3<>/dev/tcp/127.0.0.1/$1 && printf 'GET /api/ping HTTP/1.0\r\n\r\n' >&3 && grep -q ' 200 ' <&3 ) 2>/dev/null
service() { mono build/ServiceStub.exe $1 & service=$!; poll ping $1; }
# The tray runs in build/, beside the service's data/logs/app.log.
tray() { local n=$(windows); (cd build && exec mono xy_trayhost.exe "$@") > "$tmp/tray.out" 2>&1 & tray=$!; poll more $n; }
menu() { local n=$(windows); xdotool mousemove 12 12 click 3; poll more $n; xdotool key $(seq $1 | sed 's/.*/Down/') Return; }
# ends PID: waits a bounded time for PID to end by itself (else ends it) and gives its exit code.
ends() { poll eval "! kill -0 $1 2>/dev/null" || kill $1; wait $1; }
stop() { kill $tray $service 2>/dev/null; wait $tray $service 2>/dev/null; }
pick() {
    mono build/PickFolder.exe "$@" > "$tmp/pick.out" & picker=$!
    poll xdotool search --onlyvisible --name "Browse For Folder" > /dev/null
    eval $(xdotool getwindowgeometry --shell $(xdotool search --onlyvisible --name "Browse For Folder"))
}

# 1. Folder picker, choose: the dialog shows the description; Personal and OK print HOME.
pick "选择一个文件夹"
check "picker shows the description" poll eval 'xdotool search --onlyvisible --name "" | xargs -n1 xdotool getwindowname | grep -x 选择一个文件夹 > /dev/null'
xdotool mousemove $((X + 100)) $((Y + 86)) click 1 mousemove $((X + 175)) $((Y + 296)) click 1
ends $picker; rc=$?
check "picker prints the chosen folder, UTF-8, no BOM, no newline" [ "$(od -An -tx1 "$tmp/pick.out")" = "$(printf %s "$HOME" | od -An -tx1)" ]
check "picker exits 0 on OK" [ $rc = 0 ]

# 2. Folder picker, cancel: Escape prints nothing and exits 0.
pick
xdotool key Escape
ends $picker; rc=$?
check "picker prints nothing on cancel, exit 0" [ ! -s "$tmp/pick.out" -a $rc = 0 ]

# 3. Tray, open the UI: the browser gets the service's address.
port=$(free_port); service $port; tray --port $port
menu 1
check "open UI starts the browser on the port" poll said "msedge.exe --app=http://127.0.0.1:$port --window-size=1500,960"

# 4. Tray, open the manuscripts folder, or HOME while it does not exist.
menu 2
check "open folder falls back to HOME" poll said "explorer.exe $HOME"
mkdir "$HOME/逍遥稿件"; menu 2
check "open folder opens the manuscripts folder" poll said "explorer.exe $HOME/逍遥稿件"

# 5. Tray, view the log: beside the --exe, or in the working folder without one.
menu 3
check "view log without --exe opens data/logs/app.log" poll said "notepad.exe data/logs/app.log"
stop
port=$(free_port); service $port; tray --port $port --exe "$PWD/build/ServiceStub.exe"
menu 3
check "view log opens the service's log" poll said "notepad.exe $PWD/build/data/logs/app.log"

# 6. Tray, exit: the service gets /api/shutdown and ends, the tray exits 0.
menu 4
check "exit ends the tray with 0" ends $tray
check "exit stops the service" ends $service

# 7. Tray watchdog, with a bad --port that leaves the default 8899: it stays up while the
#    service answers and quits within about 15 s once it does not.
service 8899; tray --port abc
menu 1
check "a bad --port keeps 8899" poll said "msedge.exe --app=http://127.0.0.1:8899 --window-size=1500,960"
sleep 10
check "the tray stays up while the service answers" kill -0 $tray
kill $service
check "the tray quits once the service is gone" ends $tray
stop

echo "$pass passed, $fail failed"
[ $fail = 0 ]
