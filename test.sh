#!/usr/bin/env bash
# Builds everything and runs the tests. The SQLEXPRESS stand-in's instance runs with a fresh data
# folder and a registry of its own, the tests run under xvfb-run
# with openbox, and the instance stops after.
set -eu
cd "$(dirname "$0")"
dotnet build Backend.sln
work=$(mktemp -d)
export SQLEXPRESS_DATA=$work/data MONO_REGISTRY_PATH=$work/registry MONO_IOMAP=all NTLM_USER_FILE=$work/ntlm
echo "EPOS:$(id -un):epos" > "$NTLM_USER_FILE"
mono TCPServer/bin/Debug/net48/sqlexpr.exe "$SQLEXPRESS_DATA" > "$work/instance.log" 2>&1 &
instance=$!
trap 'kill $instance; rm -rf "$work"' EXIT
until grep -q "SQLEXPRESS stand-in" "$work/instance.log"; do
    kill -0 $instance || { cat "$work/instance.log"; exit 1; }
    sleep 0.2
done
cd tests/Backend.Tests/bin/Debug/net48
# a window manager, so that minimising works as on a desktop; Mono may end the runner untidily
# after it has written the results, so they decide
xvfb-run -a sh -c 'openbox >/dev/null 2>&1 & sleep 1; exec mono xunit.console.exe Backend.Tests.exe -noappdomain -parallel none "$@"' sh -xml "$work/results.xml" "$@" || true
[ -s "$work/results.xml" ] && ! grep -q -E ' (failed|errors)="[1-9]' "$work/results.xml"
