#!/usr/bin/env bash
# Builds StatsRecorder and the stats server stand-in (stubs/StatsServer), starts the stand-in, runs
# StatsRecorder once and shows what the stand-in received.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -nologo -v q
dotnet build stubs/StatsServer -c Release -nologo -v q
log=$(mktemp)
mono stubs/StatsServer/bin/Release/net48/StatsServer.exe src/bin/Release/net48/StatsRecorder.exe.config > "$log" &
trap "kill $!; rm -f '$log'" EXIT
for i in $(seq 50); do grep -q Listening "$log" && break; sleep 0.2; done
mono src/bin/Release/net48/StatsRecorder.exe
cat "$log"
