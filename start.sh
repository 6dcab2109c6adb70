#!/bin/sh
# Starts the loyalty service stand-in on 127.0.0.1:5081, then the POS host stand-in with the plugin;
# the service stops when the host exits. Arguments go to the host (e.g. --data <folder>).
set -e
cd "$(dirname "$0")"
dotnet build -v q --nologo -clp:ErrorsOnly
mkdir -p data
dotnet stubs/LoyaltyService/bin/Debug/net10.0/LoyaltyService.dll --urls http://127.0.0.1:5081 > data/loyalty.log 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
dotnet stubs/PosHost/bin/Debug/net10.0/PosHost.dll "$@"
