# Sourced by stubs/start.sh and tests/run.sh. Where no display is set, starts Xvfb and openbox (a
# window manager: without one Mono never activates a form) and exports DISPLAY; the caller stops
# the processes listed in display_pids.
display_pids=()
if [ -z "${DISPLAY:-}" ]; then
    number=99
    while [ -e "/tmp/.X11-unix/X$number" ] || [ -e "/tmp/.X$number-lock" ]; do number=$((number + 1)); done
    Xvfb ":$number" -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
    display_pids+=($!)
    export DISPLAY=":$number"
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$number" ] && break; sleep 0.1; done
    openbox >/dev/null 2>&1 &
    display_pids+=($!)
    sleep 1
fi
