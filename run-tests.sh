#!/usr/bin/env bash
# Builds the solution, then runs the tests inside a network namespace that has only loopback
# (multicast on), so nothing a test starts, multicast DNS included, leaves this machine.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Obvevo.sln
ns="obvevo-tests-$$"
ip netns add "$ns"
trap 'ip netns delete "$ns"' EXIT
ip -n "$ns" link set lo up multicast on
ip -n "$ns" route add 224.0.0.0/4 dev lo
ip netns exec "$ns" dotnet test Obvevo.sln --no-build "$@"
