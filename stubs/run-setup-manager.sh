#!/usr/bin/env bash
# Starts the setup manager service (part 002) on http://localhost:5002. It uses the FTP server and the
# setups storage stand-in that run-telemetry.sh started, and follows the telemetry hub at
# http://localhost:5001/telemetry (start run-telemetry.sh first, or it waits for it).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
# .NET gives an empty LocalApplicationData path, and so a data folder under the working folder, while it is missing.
mkdir -p "$HOME/.local/share"
dotnet build "$root/002_SetupManagerServiceServices/SetupManagerService.csproj" -v q -nologo
cd "$root/002_SetupManagerServiceServices/bin/Debug/net10.0"
dotnet SetupManagerService.dll
