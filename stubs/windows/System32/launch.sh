#!/bin/sh
# Stand-in for the Windows programs PCCheck starts through Secure.Launch (mmc.exe, control.exe,
# taskmgr.exe, msinfo32.exe, SystemPropertiesAdvanced.exe, mdsched.exe, explorer.exe are links
# to this script): it records that it was started, under which name and with which arguments
# (one "[arg]" each), as a line in $PCC_MACHINE/started.log, and exits.
{
  printf '%s %s' "$(date '+%Y-%m-%d %H:%M:%S')" "$(basename "$0")"
  for a in "$@"; do printf ' [%s]' "$a"; done
  echo
} >> "${PCC_MACHINE:?}/started.log"
