#!/usr/bin/env bash
# End-to-end tests of obdeto: the built exe under Mono, PowerShell through stubs/.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
bash "$root/setup.sh" || exit 1
T=$(mktemp -d)
export PATH="$root/stubs:$PATH" XDG_DATA_HOME="$T/data"
exe="$root/build/obdeto.exe" bin="$T/data/obdeto/bin"
passed=0 failed=0 server=
trap '[ -z "$server" ] || kill "$server"; rm -rf "$T"' EXIT

check() { # name, then a command that must succeed
  local name=$1; shift
  if "$@"; then passed=$((passed + 1)); echo "ok   $name"
  else failed=$((failed + 1)); echo "FAIL $name"; fi
}
has() { grep -qxF -- "$2" "$1" || { echo "  $1 lacks: $2"; cat "$1"; return 1; }; }
# The launcher does not wait for the script: wait for the script's line in its output.
prints() { # expected line, then the launcher's arguments
  local want=$1 out; out=$(mktemp -p "$T"); shift
  mono "$@" >"$out" 2>&1 || return 1
  for _ in $(seq 60); do grep -qxF -- "$want" "$out" && return 0; sleep 0.5; done
  has "$out" "$want"
}

# selftest
check "selftest reports the payload OK" \
  eval 'mono "$exe" selftest "$T/st" && has "$T/st" "=== OK ==="'
touch "$T/file"
check "selftest fails when the payload cannot be unpacked" \
  eval '! XDG_DATA_HOME="$T/file/x" mono "$exe" selftest "$T/st" && has "$T/st" "binDir   = (FAILED)"'

# the two starts
check "main start hands silent, space and other arguments on to Zero.ps1" \
  prints "Zero.ps1 Silent=True Space=True Args=[x \"y\" z\\][a b] Root=$bin" "$exe" silent 'x "y" z\' space 'a b'
check "widget start runs the unpacked Widget.ps1" \
  prints "Widget.ps1 Silent=False Space=False Args=[] Root=$bin" "$exe" widget
mkdir "$T/app"; cp "$exe" "$root/src/Widget.ps1" "$T/app/"
check "a script beside the exe is run from there" \
  prints "Widget.ps1 Silent=True Space=False Args=[] Root=$T/app" "$T/app/obdeto.exe" silent widget
rm "$T/app/Widget.ps1"

# update
mkdir "$T/srv"
dotnet build "$root/src/obdeto.csproj" -c Release -p:Version=2.9.0 -o "$T/new" -nologo -v q >/dev/null
cp "$T/new/obdeto.exe" "$T/srv/"; cp "$root/src/Program.cs" "$T/srv/notpe.exe"
python3 -u -m http.server 0 --bind 127.0.0.1 --directory "$T/srv" >"$T/http.log" 2>&1 & server=$!
for _ in $(seq 40); do port=$(grep -o 'port [0-9]*' "$T/http.log" | cut -d' ' -f2) && [ -n "$port" ] && break; sleep 0.25; done
update() { # manifest: version, exeFile, exeSha256, exeSize; then the expected status
  local file="$T/srv/$2" sha=$3 size=$4
  [ "$sha" = - ] && sha=$(sha256sum "$file" | cut -d' ' -f1)
  [ "$size" = - ] && size=$(stat -c %s "$file")
  printf '{"version": "%s", "exeFile": "%s", "exeSha256": "%s", "exeSize": %s}\n' "$1" "$2" "$sha" "$size" >"$T/srv/version.json"
  ZY_UPDATE_URL="http://127.0.0.1:$port/version.json" mono "$T/app/obdeto.exe" update "$T/status" || return 1
  case "$(cat "$T/status")" in $5) ;; *) echo "  status: $(cat "$T/status")"; return 1 ;; esac
}
size=$(stat -c %s "$T/new/obdeto.exe")
check "update refuses the same version, a wrong size or SHA-256, and a download that is no PE" \
  eval 'update 2.8.0 obdeto.exe - - "noupdate|2.8.0.0|2.8.0" &&
    update 2.9.0 obdeto.exe - $((size + 1)) "failed|size|$size != $((size + 1))" &&
    update 2.9.0 obdeto.exe 00ff - "failed|sha|*" &&
    update 2.9.0 notpe.exe - - "failed|pe|no MZ" &&
    cmp "$exe" "$T/app/obdeto.exe" && [ ! -e "$T/app/obdeto.exe.update" ]'
check "update swaps in the newer exe and leaves a backup and a marker" \
  eval 'update 2.9.0 obdeto.exe - - "updated|2.9.0|$size" && cmp "$T/new/obdeto.exe" "$T/app/obdeto.exe" &&
    cmp "$exe" "$T/app/obdeto.exe.bak" && has "$T/app/obdeto.exe.update" 2.9.0'
check "the next start clears the marker and the backup" \
  eval 'mono "$T/app/obdeto.exe" selftest "$T/st" && [ ! -e "$T/app/obdeto.exe.update" ] && [ ! -e "$T/app/obdeto.exe.bak" ]'
echo 3.0.0 >"$T/app/obdeto.exe.update"; touch "$T/app/obdeto.exe.bak"
check "a marker for another version is left with the backup" \
  eval 'mono "$T/app/obdeto.exe" selftest "$T/st" && [ -e "$T/app/obdeto.exe.update" ] && [ -e "$T/app/obdeto.exe.bak" ]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
