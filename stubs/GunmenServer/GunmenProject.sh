#!/bin/sh
# Stands in for the Gunmen game (a Unity program that cannot be had here). The stand-in server
# copies this file into each game version it makes, as that version's launch file GunmenProject.
# It records its arguments and GUNMEN_TOKEN, waits, and exits with the code the run chooses:
#   GUNMEN_STANDIN_LOG      log file (default: gunmen-standin.log beside this file)
#   GUNMEN_STANDIN_SECONDS  how long the "game" runs (default 8)
#   GUNMEN_STANDIN_EXIT     its exit code (default 0)
version=@VERSION@
log=${GUNMEN_STANDIN_LOG:-$(dirname "$0")/gunmen-standin.log}
{
    echo "started $(date -u +%FT%TZ) version=$version pid=$$"
    echo "GUNMEN_TOKEN=${GUNMEN_TOKEN:-<unset>}"
    for argument in "$@"; do echo "arg: $argument"; done
} >> "$log"
sleep "${GUNMEN_STANDIN_SECONDS:-8}"
code=${GUNMEN_STANDIN_EXIT:-0}
echo "exit $code" >> "$log"
exit "$code"
