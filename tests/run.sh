#!/usr/bin/env bash
# Builds DORRATEC and runs all its tests (as root): the tests run in the namespace dorratec-a of the
# virtual LAN (tests/lan.sh), with the example as their peer in dorratec-b.
set -e
cd "$(dirname "$0")/.."
dotnet build
bash tests/lan.sh
DORRATEC_PEER_NETNS=dorratec-b ip netns exec dorratec-a dotnet test --no-build tests/DORRATEC.Tests/DORRATEC.Tests.csproj
