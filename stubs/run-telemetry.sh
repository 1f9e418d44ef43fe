#!/usr/bin/env bash
# Starts the telemetry service (part 001) with what it needs from stubs/: the FTP server (Debian's
# python3-pyftpdlib on 127.0.0.1:2121), the stub server on 127.0.0.1:5080 (Kafka mock cluster, schema
# registry, HTTP stand-ins, release feed, setups storage), the Avro schemas registered, and the
# simulator stand-in playing IRSDK_SESSION_FILE (default: stubs/sample-session.json).
# Files go under RUN_DIR (default /tmp/services-run): ftp/ is the FTP root, *.log the stand-ins' output.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
# .NET gives an empty LocalApplicationData path, and so a data folder under the working folder, while it is missing.
mkdir -p "$HOME/.local/share"
run=${RUN_DIR:-/tmp/services-run}
mkdir -p "$run/ftp" "$run/release"
echo "installer of the telemetry service" > "$run/release/TelemetryServiceSetup.exe"
trap 'kill $(jobs -p) 2>/dev/null' EXIT

/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$run/ftp" -u telemetry -P telemetry > "$run/ftp.log" 2>&1 &

dotnet build "$root/Services.slnx" -v q -nologo
(cd "$root/stubs/StubServer/bin/Debug/net10.0" && exec dotnet StubServer.dll \
  --Stub:ReleaseFolder="$run/release" --Stub:ReleaseTag="${RELEASE_TAG:-v1.0.1}") > "$run/stubs.log" 2>&1 &
until grep -q "Now listening" "$run/stubs.log" 2>/dev/null; do sleep 0.5; done
bootstrap=$(sed -n 's/^Kafka bootstrap servers: //p' "$run/stubs.log")
echo "Stub server up; Kafka bootstrap servers: $bootstrap"

for pair in iracing.telemetry.session-value:TelemetrySession telemetry.raw-value:TelemetryRawSnapshot; do
  jq -Rs '{schema: .}' "$root/001_TelemetryService/src/Avro/${pair#*:}.avsc" |
    curl -sf -H 'Content-Type: application/vnd.schemaregistry.v1+json' --data @- \
      "http://127.0.0.1:5080/subjects/${pair%%:*}/versions" > /dev/null
  echo "Registered ${pair#*:} under ${pair%%:*}"
done

export PATH="$root/stubs/bin:$PATH"
export IRSDK_SESSION_FILE=${IRSDK_SESSION_FILE:-$root/stubs/sample-session.json}
export Kafka__BootstrapServers=$bootstrap
cd "$root/001_TelemetryService/bin/Debug/net10.0"
dotnet TelemetryService.dll
