#!/usr/bin/env bash
# Starts the SQLEXPRESS stand-in's instance (its data and registry stay in SQLEXPRESS_DATA, by
# default ~/.sqlexpress, between starts) and then the server program: on the display, or under
# xvfb-run when there is none. The instance stops when the server program ends.
cd "$(dirname "$0")"
bin=TCPServer/bin/Debug/net48
export SQLEXPRESS_DATA=${SQLEXPRESS_DATA:-$HOME/.sqlexpress}
export MONO_IOMAP=all MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$SQLEXPRESS_DATA/registry}
export NTLM_USER_FILE=${NTLM_USER_FILE:-$SQLEXPRESS_DATA/ntlm_user_file}
mkdir -p "$SQLEXPRESS_DATA"
[ -f "$NTLM_USER_FILE" ] || echo "EPOS:$(id -un):epos" > "$NTLM_USER_FILE"

mono $bin/sqlexpr.exe "$SQLEXPRESS_DATA" > "$SQLEXPRESS_DATA/instance.log" 2>&1 &
instance=$!
trap 'kill $instance' EXIT
until grep -q "SQLEXPRESS stand-in" "$SQLEXPRESS_DATA/instance.log"; do
    kill -0 $instance 2>/dev/null || { cat "$SQLEXPRESS_DATA/instance.log"; exit 1; }
    sleep 0.2
done

if [ -n "${DISPLAY:-}" ]; then
    mono $bin/TCPServer.exe
else
    xvfb-run -a mono $bin/TCPServer.exe
fi
