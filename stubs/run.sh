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

mkdir -p "$PCC_STATE/Program Files"
[ -d "$PCC_STATE/Windows" ] || cp -r "$here/windows" "$PCC_STATE/Windows"
[ -d "$PCC_STATE/machine" ] || cp -r "$here/machine" "$PCC_STATE/machine"
export PCC_MACHINE=${PCC_MACHINE:-$PCC_STATE/machine}
# The machine's registry (HKLM): Mono keeps it as files, here in the machine folder.
export MONO_REGISTRY_PATH="$PCC_MACHINE/registry"
export SystemRoot="$PCC_STATE/Windows" windir="$PCC_STATE/Windows" ProgramFiles="$PCC_STATE/Program Files"
export PCCHECK_INTERNET_HOST=$INET MONO_IOMAP=all

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  [ -e /tmp/.X11-unix/X77 ] || { Xvfb :77 -screen 0 1280x900x24 -nolisten tcp >/dev/null 2>&1 & sleep 2; }
fi

inns() { ip netns exec pcc-pc "$@"; }
case "${1:-}" in
  --test) shift; dotnet build "$top/tests" -nologo -v q; inns dotnet test "$top/tests" --no-build "$@" ;;
  --exec) shift; inns "$@" ;;
  *) inns mono "$exe" "$@" ;;
esac
