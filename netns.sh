#!/usr/bin/env bash
# Runs a command inside a private network namespace NAME whose loopback carries multicast, so the
# relay's SSDP traffic and that of its stand-ins stays on this machine. Needs root.
#   bash netns.sh NAME COMMAND...
set -eu
ns=$1; shift
ip netns del "$ns" 2>/dev/null || true
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link set lo multicast on
ip netns exec "$ns" ip route add 224.0.0.0/4 dev lo
ip netns exec "$ns" "$@"
