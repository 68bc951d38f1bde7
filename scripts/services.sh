# Sourced by the scripts: starts pcscd with the vpcd readers and the virtual cards, and stops
# what it started. RUN holds the process ids.
RUN=${ELNERIA_RUN:-/tmp/elneria}
export ELNERIA_RUN=$RUN
mkdir -p "$RUN"
CARD_EXE=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/stubs/VirtualCard/bin/Debug/net48/VirtualCard.exe

start_pcscd() {
  if ! pidof pcscd >/dev/null; then
    pcscd -f >"$RUN/pcscd.log" 2>&1 &
    echo $! >"$RUN/pcscd.pid"
    sleep 1
  fi
}

# A virtual display where there is none.
start_display() {
  if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 >"$RUN/xvfb.log" 2>&1 &
    echo $! >"$RUN/xvfb.pid"
    export DISPLAY=:99
    sleep 1
  fi
}

# start_card SLOT TYPE [options]: a virtual card in vpcd reader SLOT (0 or 1).
start_card() {
  local slot=$1 type=$2
  shift 2
  mono "$CARD_EXE" --type "$type" --port $((35963 + slot)) "$@" >"$RUN/card$slot.log" 2>&1 &
  echo $! >"$RUN/card$slot.pid"
  disown
}

wait_for_cards() {
  for _ in $(seq 60); do
    [ "$(grep -c 'Card inserted' "$RUN"/card*.log 2>/dev/null | awk -F: '{s+=$2} END {print s}')" -ge 2 ] && return 0
    sleep 0.5
  done
  echo "The virtual cards did not come up." >&2
  return 1
}

stop_services() {
  for pidfile in "$RUN"/*.pid; do
    [ -e "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
}

# Installs what is missing, builds, starts pcscd and a display; all that is started here stops
# when the calling script ends.
prepare() {
  scripts/setup.sh
  dotnet build ElneRia.slnx
  trap stop_services EXIT
  start_pcscd
  start_display
}
