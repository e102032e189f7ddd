#!/usr/bin/env bash
# The test network: "up" makes two network namespaces joined by a veth pair; the scanning side
# arp-scan holds 10.231.0.1/24, the peer arp-peer answers as 10.231.0.2 and 10.231.0.3.
# "down" removes them. Scans run only inside this network.
set -e
SCAN=arp-scan
PEER=arp-peer
down() {
    ip netns del "$SCAN" 2>/dev/null || true
    ip netns del "$PEER" 2>/dev/null || true
}
case "$1" in
up)
    down
    ip netns add "$SCAN"
    ip netns add "$PEER"
    ip link add arp0 netns "$SCAN" type veth peer name arp1 netns "$PEER"
    ip -n "$SCAN" addr add 10.231.0.1/24 dev arp0
    ip -n "$PEER" addr add 10.231.0.2/24 dev arp1
    ip -n "$PEER" addr add 10.231.0.3/24 dev arp1
    for ns in "$SCAN" "$PEER"; do
        ip -n "$ns" link set lo up
    done
    ip -n "$SCAN" link set arp0 up
    ip -n "$PEER" link set arp1 up
    ;;
down) down ;;
*) echo "usage: $0 up|down" >&2; exit 2 ;;
esac
