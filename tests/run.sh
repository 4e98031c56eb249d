#!/bin/bash
# Runs the built Setup.exe as a user would, each case with a fresh HOME and working folder of its own.
# Setup's output goes to files, because the app that it opens inherits a pipe and holds it open.
root=$(cd "$(dirname "$0")/.." && pwd)
passed=0 failed=0 homes=()

fresh()
{
    HOME=$(mktemp -d) && export HOME && homes+=("$HOME")
    mkdir "$HOME/work" && cd "$HOME/work"
    app=$HOME/.local/share/Programs/JalvofenDesktop
}

# Waits up to 10 seconds for the app that Setup opened from this HOME.
opened()
{
    for i in $(seq 50); do pgrep -f "$app/jalvofen_desktop.exe" >/dev/null && return; sleep 0.2; done
    return 1
}

# Mono's registry file splits each value over two lines; joined, one string value reads as one run.
value()
{
    tr -d '\n' < "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/jalvofendesktop/values.xml" \
        | grep -qF "name=\"$1\"type=\"string\">$2<"
}

# Setup runs with a time limit, so a window that never closes fails its case instead of hanging.
run() { timeout 60 mono "${setup:-$root/build/Setup.exe}" "$@" > out 2> err; }

# Builds $HOME/build/Setup.exe on a payload of the stand-in app and what the given Python lines add to z.
payload()
{
    mkdir "$HOME/build" && python3 -c "
import sys, zipfile
with zipfile.ZipFile(sys.argv[2], 'w') as z:
    z.write(sys.argv[1], 'jalvofen_desktop.exe')
$1" "$root/build/jalvofen_desktop.exe" "$HOME/build/payload.zip"
    make -s -C "$root" OUT="$HOME/build" PAYLOAD="$HOME/build/payload.zip" > /dev/null
}

result()
{
    if [ "$1" = 0 ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $2"; fi
}

# A quiet install over an earlier one closes the old version, replaces the files and registers the app.
fresh
mkdir -p "$app" && touch "$app/leftover.txt"
cp /bin/sleep "$HOME/jalvofen_desktop"
"$HOME/jalvofen_desktop" 600 & old=$!
sleep 0.5
# Setup killed the old version when waiting for it shows SIGKILL, not the TERM sent here. Bash's
# notice of that death is silenced.
{ run /QUIET; rc=$?; kill $old; wait $old; killed=$?; } 2> /dev/null
[ $rc = 0 ] && [ $killed = 137 ] && [ ! -s out ] && [ ! -s err ] \
    && [ ! -e "$app/leftover.txt" ] && [ -f "$app/jalvofen_desktop.exe" ] \
    && grep -qx "TargetPath=$app/jalvofen_desktop.exe" "$HOME/Desktop/Jalvofen Desktop.lnk" \
    && grep -qx "TargetPath=$app/jalvofen_desktop.exe" "Jalvofen Desktop.lnk" \
    && grep -qF "rmdir /s /q \"$app\"\"" "$app/uninstall.cmd" \
    && grep -qF 'reg delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\JalvofenDesktop"' "$app/uninstall.cmd" \
    && value DisplayVersion 1.4.2 && value UninstallString "&quot;$app/uninstall.cmd&quot;" && opened
result $? "quiet install"

# The windowed install closes its window by itself, so Setup exits before the timeout.
fresh
run && [ -f "$app/jalvofen_desktop.exe" ] && opened
result $? "windowed install"

# A file where the install folder belongs fails the quiet install before anything is opened.
fresh
mkdir -p "${app%/*}" && touch "$app"
run /q; [ $? = 1 ] && [ -s err ] && [ ! -s out ] && ! pgrep -f "$app/jalvofen_desktop.exe" > /dev/null
result $? "failed quiet install"

# Payload entries land in the install folder, and those that resolve outside it are skipped.
fresh
payload "
    z.writestr('empty/', '')
    z.writestr('sub/a.txt', 'a')
    z.writestr('../outside.txt', 'x')
    z.writestr('../JalvofenDesktopOld/x.txt', 'x')"
setup=$HOME/build/Setup.exe run /q && [ -d "$app/empty" ] && [ -f "$app/sub/a.txt" ] \
    && [ -z "$(find "${app%/*}" -mindepth 1 -maxdepth 1 ! -name JalvofenDesktop)" ]
result $? "payload entries"

# Asking the window to close mid-install, as its close button does, leaves it open until the install has
# finished. A payload of many files keeps the install running long enough to ask.
fresh
payload "
    for i in range(30000): z.writestr('many/%d' % i, '')"
setup=$HOME/build/Setup.exe run & pid=$!
window=$(timeout 60 xdotool search --sync --name "Jalvofen Desktop 1.4.2") && python3 -c "
import ctypes, sys
x = ctypes.CDLL('libX11.so.6')
x.XOpenDisplay.restype = ctypes.c_void_p
d = ctypes.c_void_p(x.XOpenDisplay(None))
w = int(sys.argv[1])
# A ClientMessage event: WM_PROTOCOLS with WM_DELETE_WINDOW, laid out as longs.
e = (ctypes.c_long * 24)(33, 0, 0, 0, w, x.XInternAtom(d, b'WM_PROTOCOLS', 0), 32, x.XInternAtom(d, b'WM_DELETE_WINDOW', 0))
x.XSendEvent(d, w, 0, 0, e)
x.XFlush(d)
" $window
wait $pid && [ $(ls "$app/many" | wc -l) = 30000 ] && opened
result $? "closing the window mid-install"

# The apps that Setup opened are ended by their ids.
for h in "${homes[@]}"; do
    for pid in $(pgrep -f "$h/.local/share/Programs/JalvofenDesktop/jalvofen_desktop.exe"); do kill $pid; done
done
echo "$passed passed, $failed failed"
[ $failed = 0 ]
