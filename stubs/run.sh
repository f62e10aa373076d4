#!/usr/bin/env bash
# Stand-in start for PCCheck off Windows (not part of the product). As root it runs
#   stubs/run.sh [ARGS...]          mono PCCheck.exe ARGS
#   stubs/run.sh --test [ARGS...]   dotnet test tests ARGS (built first, run in the same place)
#   stubs/run.sh --exec CMD...      any command in the same place
# "The same place": a network namespace (pcc-pc) whose only neighbour is a second namespace
# (pcc-gw) that is its default gateway and its "internet" host, so nothing leaves this machine;
# Xvfb when there is no display; the stand-in Windows folder (a copy of stubs/windows under
# $PCC_STATE) as SystemRoot, a stand-in Program Files beside it, and the stand-in machine (a copy
# of stubs/machine: event logs, WMI data, devices) named by PCC_MACHINE.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd); top=$(dirname "$here")
export PCC_STATE=${PCC_STATE:-/tmp/pccheck}
exe=${PCC_EXE:-$top/bin/Debug/net48/PCCheck.exe}
GW=10.200.0.1 PC=10.200.0.2 INET=10.200.1.1

net_up() {
  ip netns list | grep -qw pcc-pc && return 0
  ip netns add pcc-gw; ip netns add pcc-pc
  ip link add pcc-veth0 type veth peer name pcc-veth1
  ip link set pcc-veth0 netns pcc-gw; ip link set pcc-veth1 netns pcc-pc
  ip -n pcc-gw link set lo up; ip -n pcc-gw link set pcc-veth0 up
  ip -n pcc-gw addr add $GW/24 dev pcc-veth0; ip -n pcc-gw addr add $INET/32 dev lo
  ip -n pcc-pc link set lo up; ip -n pcc-pc link set pcc-veth1 up
  ip -n pcc-pc addr add $PC/24 dev pcc-veth1; ip -n pcc-pc route add default via $GW
}
net_up
# Names the code reaches go to the "internet" host; there is no DNS server, so other names fail.
mkdir -p /etc/netns/pcc-pc
printf 'nameserver %s\n' $INET > /etc/netns/pcc-pc/resolv.conf
{ echo "127.0.0.1 localhost"
  for h in remote.helpdesk.example updates.example downloads.example www.google.com www.msftconnecttest.com; do echo "$INET $h"; done
} > /etc/netns/pcc-pc/hosts

# The stand-in servers (stubs/pcserver.py) at the "internet" host: a certificate for their host
# names, made once and trusted by Mono; one server process for all states, started when none answers,
# keeping its files under the $PCC_STATE/server of the run that started it (PCC_SERVER_DATA).
srv=/var/lib/pcc-stand-in
if [ ! -s $srv/cert.pem ]; then
  mkdir -p $srv
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PCCheck stand-in servers" \
    -addext "subjectAltName=DNS:remote.helpdesk.example,DNS:updates.example,DNS:downloads.example" \
    -addext "basicConstraints=critical,CA:TRUE" -keyout $srv/key.pem -out $srv/cert.pem 2>/dev/null
  rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -hash -in $srv/cert.pem).0"   # an older one
fi
[ -e "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -hash -in $srv/cert.pem).0" ] \
  || cert-sync --quiet --user $srv/cert.pem >/dev/null
export PCC_SERVER_KEY=pcc-test-key
up() { ip netns exec pcc-gw bash -c "echo > /dev/tcp/$INET/80" 2>/dev/null; }
if ! up || [ ! -d "$(cat $srv/data 2>/dev/null)/commands" ]; then
  # (a server whose data folder is gone is replaced)
  [ ! -s $srv/pid ] || kill "$(cat $srv/pid)" 2>/dev/null || true
  for _ in $(seq 50); do up || break; sleep 0.1; done
  mkdir -p "$PCC_STATE/server"; echo "$PCC_STATE/server" > $srv/data
  setsid ip netns exec pcc-gw python3 "$here/pcserver.py" "$PCC_STATE/server" $srv/cert.pem $srv/key.pem \
    $PCC_SERVER_KEY $INET >>"$PCC_STATE/server.log" 2>&1 < /dev/null &
  echo $! > $srv/pid
  for _ in $(seq 50); do up && break; sleep 0.1; done
fi
export PCC_SERVER_DATA=$(cat $srv/data)
# The download host serves the RustDesk installer that Remote.Setup fetches.
mkdir -p "$PCC_SERVER_DATA/dl/tools"; cp -u "$here/rustdesk/rustdesk-setup.exe" "$PCC_SERVER_DATA/dl/tools/"
ini=$(dirname "$exe")/pccheck-server.ini
[ ! -d "$(dirname "$exe")" ] || [ -e "$ini" ] \
  || printf 'url=https://remote.helpdesk.example/api/report\napikey=%s\n' $PCC_SERVER_KEY > "$ini"

mkdir -p "$PCC_STATE/Program Files"
[ -d "$PCC_STATE/Windows" ] || cp -r "$here/windows" "$PCC_STATE/Windows"
[ -d "$PCC_STATE/machine" ] || cp -r "$here/machine" "$PCC_STATE/machine"
export PCC_MACHINE=${PCC_MACHINE:-$PCC_STATE/machine}
# The machine's disks: sparse images of the sizes in disks.txt ("N BYTES" a line), read through
# \\.\PhysicalDriveN by the kernel32 stand-in.
mkdir -p "$PCC_MACHINE/disks"
while read -r n size; do
  [ -e "$PCC_MACHINE/disks/PhysicalDrive$n.img" ] || truncate -s "$size" "$PCC_MACHINE/disks/PhysicalDrive$n.img"
done < <(grep -E '^[0-9]+ [0-9]+' "$PCC_MACHINE/disks.txt" 2>/dev/null || true)
# The native stand-in for kernel32.dll (stubs/win32.c), mapped by stubs/app.config.
lib="$PCC_STATE/lib/libpccwin32.so"
if [ ! -e "$lib" ] || [ "$here/win32.c" -nt "$lib" ]; then
  mkdir -p "$PCC_STATE/lib"; cc -shared -fPIC -O2 -Wall -o "$lib" "$here/win32.c"
fi
# The machine's registry (HKLM): Mono keeps it as files, here in the machine folder.
export MONO_REGISTRY_PATH="$PCC_MACHINE/registry"
export SystemRoot="$PCC_STATE/Windows" windir="$PCC_STATE/Windows" ProgramFiles="$PCC_STATE/Program Files"
export PCCHECK_INTERNET_HOST=$INET MONO_IOMAP=all
# The renderer stand-in (stubs/native/gl.c, mapped by stubs/app.config), rebuilt when it changes.
gl_so="$PCC_STATE/lib/libpccgl.so"
if [ ! "$gl_so" -nt "$here/native/gl.c" ]; then
  mkdir -p "$PCC_STATE/lib"; gcc -shared -fPIC -O2 -o "$gl_so" "$here/native/gl.c" -lGL -lX11
fi
export LD_LIBRARY_PATH="$PCC_STATE/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  if ! python3 -c "import socket; socket.socket(socket.AF_UNIX).connect('/tmp/.X11-unix/X77')" 2>/dev/null; then
    rm -f /tmp/.X77-lock /tmp/.X11-unix/X77   # left by an Xvfb that was killed
    setsid Xvfb :77 -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 < /dev/null &
    for _ in $(seq 50); do [ -e /tmp/.X11-unix/X77 ] && break; sleep 0.1; done
  fi
fi

inns() { ip netns exec pcc-pc "$@"; }
case "${1:-}" in
  --test) shift; dotnet build "$top/tests" -nologo -v q; inns dotnet test "$top/tests" --no-build "$@" ;;
  --exec) shift; inns "$@" ;;
  *) inns mono "$exe" "$@" ;;
esac
