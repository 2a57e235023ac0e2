#!/usr/bin/env bash
# Builds, then runs each job of Setup.exe as a user would, each case in a fresh HOME, the windows
# under Xvfb clicked with xdotool; ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
P=$PWD B=$PWD/build pass=0 fail=0 top=$(mktemp -d) xvfb=
[ -n "${DISPLAY:-}" ] || { Xvfb :57 -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!; export DISPLAY=:57; }
export TMPDIR=$top
trap 'pkill -f "$top/"; rm -rf "$top"; [ -z "$xvfb" ] || kill $xvfb' EXIT
./build.sh || exit 1
fresh(){ CASE=$1; pkill -f "$top/"; export HOME=$(mktemp -d -p "$top"); cd "$HOME"; T=$HOME/.local/share/Programs/ValsaNo$2 R=$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion; [ "${3:-}" = noruntime ] || mono "$B/WebView2.exe"; }
ok(){ local what=$1; shift; if "$@" >/dev/null; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $CASE: $what"; fi; }
setup(){ mono "$B/Setup.exe" "$@" >/dev/null 2>&1; }
waitfor(){ for i in $(seq 80); do "$@" && return 0; sleep 0.25; done; return 1; }
win(){ for w in $(xdotool search --name . 2>/dev/null); do [ "$(xdotool getwindowname "$w" 2>/dev/null)" = "$1" ] && W=$w && return 0; done; return 1; }
click(){ waitfor win "$1" && xdotool mousemove --window "$W" 10 10 click 1; }
reg(){ python3 -c 'import sys,xml.etree.ElementTree as E;print(next(v.text for v in E.parse(sys.argv[1]).getroot() if v.get("name")==sys.argv[2]))' "$R/uninstall/${1,,}/values.xml" "$2" 2>/dev/null; }
installed(){ [ "$(cat "$T/app.marker")" = dorlarex-windows-application-v1 ] && (cd "$T" && python3 -c 'import json,sys;[print(h+"  "+f) for f,h in json.load(open("manifest.json")).items()]' | sha256sum -c --quiet) && [ "$(ls "$T" | wc -l)" = 4 ]; }
clean(){ [ -z "$(ls -d "$T".*-* 2>/dev/null)" ]; }
gone(){ [ ! -e "$T" ] && [ ! -e "$R/uninstall/${1,,}" ] && [ ! -e "$HOME/Desktop/$2.lnk" ] && [ ! -e "$HOME/$2.lnk" ]; }
runvalue(){ mkdir -p "$R/run" && echo '<values><value name="ValsaNo" type="string">x</value></values>' >"$R/run/values.xml"; }
logged(){ grep -q "$2" "$HOME/.local/share/ValsaNo/$1"; }

fresh "install with the window" ""
timeout 60 mono "$B/Setup.exe" >/dev/null 2>&1 & pid=$!
click 安装; ok "button turns to open the client" waitfor win 打开快连连
ok "payload verified and in place" installed
ok "uninstall entry" [ "$(reg ValsaNo InstallLocation)" = "$T" ]
ok "desktop link names the client" grep -qx "TargetPath=$T/ValsaNo.exe" "$HOME/Desktop/syvezo.lnk"
ok "start-menu link" [ -f "$HOME/syvezo.lnk" ]
click 打开快连连; wait $pid; ok "exit 0" [ $? = 0 ]
ok "client opened" waitfor win ValsaNo

fresh "silent install with --restart" ""
setup --silent --restart; ok "exit 0" [ $? = 0 ]
ok "payload verified and in place" installed
ok "client started from the install folder" waitfor pgrep -f "$T/ValsaNo.exe"

fresh "test install and its uninstall" Test
setup --silent --test; ok "exit 0" [ $? = 0 ]
ok "into ValsaNoTest" installed
ok "--test in both uninstall strings" [ "$(reg ValsaNoTest UninstallString) $(reg ValsaNoTest QuietUninstallString)" = "\"$T/Uninstall.exe\" --uninstall --test \"$T/Uninstall.exe\" --uninstall --silent --test" ]
ok "test links" [ -f "$HOME/Desktop/快连连测试.lnk" -a -f "$HOME/快连连测试.lnk" ]
runvalue; eval "mono $(reg ValsaNoTest QuietUninstallString)" >/dev/null 2>&1
ok "removed" waitfor gone ValsaNoTest 快连连测试
ok "Run value kept" grep -q ValsaNo "$R/run/values.xml"

fresh "reinstall over an install" ""
setup --silent; echo old >"$T/ValsaNo.exe"; setup --silent; ok "exit 0" [ $? = 0 ]
ok "new files in place" installed
ok "no backup or staging left" clean

fresh "uninstall with the window, from inside the install" ""
setup --silent; runvalue
timeout 20 mono "$T/Uninstall.exe" --uninstall >/dev/null 2>&1; ok "hands over and exits 0" [ $? = 0 ]
click 卸载; ok "done" waitfor win 关闭
ok "removed" gone ValsaNo syvezo
ok "Run value removed" waitfor eval '! grep -q ValsaNo "$R/run/values.xml"'
click 关闭; ok "window closes" waitfor eval '! win 关闭'

fresh "silent uninstall through QuietUninstallString" ""
setup --silent; eval "mono $(reg ValsaNo QuietUninstallString)" >/dev/null 2>&1
ok "removed" waitfor gone ValsaNo syvezo

fresh "error report in a window: no runtime" "" noruntime
timeout 60 mono "$B/Setup.exe" >/dev/null 2>&1 & pid=$!
click 安装; click No; ok "message in a window" click OK
click 取消; wait $pid; ok "exit 1" [ $? = 1 ]
ok "logged" logged setup-error.log WebView2
ok "nothing installed" [ ! -e "$T" ]

fresh "refusal: no runtime, silent" "" noruntime
setup --silent; ok "exit 1" [ $? = 1 ]
ok "logged" logged setup-error.log WebView2

fresh "refusal: folder without app.marker" ""
mkdir -p "$T" && echo mine >"$T/own.txt"; setup --silent; ok "exit 1" [ $? = 1 ]
ok "left as it was" [ "$(ls "$T")" = own.txt ]
ok "logged" logged setup-error.log 其他文件

fresh "refusal: folder with another marker, test install" Test
mkdir -p "$T" && echo other >"$T/app.marker"; setup --silent --test; ok "exit 1" [ $? = 1 ]
ok "left as it was" [ "$(ls "$T")" = app.marker ]
ok "logged to the test log" logged setup-test-error.log 其他文件

fresh "refusal: linked folder on the install path" ""
mkdir -p "$HOME/.local/share" "$HOME/elsewhere" && ln -s "$HOME/elsewhere" "$HOME/.local/share/Programs"; setup --silent; ok "exit 1" [ $? = 1 ]
ok "nothing written through the link" [ -z "$(ls -A "$HOME/elsewhere")" ]
ok "logged" logged setup-error.log 目录链接

fresh "uninstall stops at a linked file" Test
setup --silent --test; echo outside >"$HOME/outside"; rm "$T/ValsaNo.exe" && ln -s "$HOME/outside" "$T/ValsaNo.exe"
setup --uninstall --silent --test; ok "exit 1" [ $? = 1 ]
ok "link target and install kept" [ "$(cat "$HOME/outside")" = outside -a -f "$T/Uninstall.exe" ]
ok "logged" logged setup-test-error.log 文件链接

fresh "uninstall stops at a linked folder" Test
setup --silent --test; mkdir "$HOME/data" && echo outside >"$HOME/data/x.txt" && ln -s "$HOME/data" "$T/data"
sed -i 's/^{/{"data\/x.txt":"0",/' "$T/manifest.json"
setup --uninstall --silent --test; ok "exit 1" [ $? = 1 ]
ok "linked folder's file kept" [ -f "$HOME/data/x.txt" ]
ok "logged" logged setup-test-error.log 目录链接

fresh "reinstall and uninstall keep files that no manifest lists" ""
setup --silent; echo mine >"$T/own.txt"; setup --silent
ok "old manifest's files gone from the backup, own file kept" [ "$(ls -A "$T".backup-*)" = own.txt ]
echo mine >"$T/own2.txt"; setup --uninstall --silent
ok "uninstall keeps the folder with the unlisted file" [ "$(ls -A "$T")" = own2.txt ]

fresh "refusal: a payload file that fails its hash, over an install" ""
setup --silent; mkdir bad && cp "$B"/payload/* bad/ && echo tampered >bad/ValsaNo.exe && (cd bad && python3 -m zipfile -c ../bad.zip *)
eval "$(grep '^cs=' "$P/build.sh")"; $cs -target:winexe -out:bad.exe -resource:bad.zip,payload.zip "$P/src/Setup.cs" "$P/stubs/Shell.cs"
mono bad.exe --silent >/dev/null 2>&1; ok "exit 1" [ $? = 1 ]
ok "old install untouched" installed
ok "no staging left" clean
ok "logged" logged setup-error.log 校验失败

echo "$pass passed, $fail failed"
[ $fail = 0 ]
