#!/usr/bin/env bash
# Makes the virtual LAN (as root): network namespaces dorratec-a (10.231.0.1) and dorratec-b
# (10.231.0.2), joined by a veth pair, each with lo up and a default route on its veth.
# Runs again without error when they are already there.
set -e
for myName in a b; do
	ip netns list | grep -qw "dorratec-$myName" || ip netns add "dorratec-$myName"
done
if ! ip netns exec dorratec-a ip link show veth-a >/dev/null 2>&1; then
	ip link add veth-a netns dorratec-a type veth peer name veth-b netns dorratec-b
fi
myAddress=1
for myName in a b; do
	ip netns exec "dorratec-$myName" ip link set lo up
	ip netns exec "dorratec-$myName" ip addr replace "10.231.0.$myAddress/24" dev "veth-$myName"
	ip netns exec "dorratec-$myName" ip link set "veth-$myName" up
	ip netns exec "dorratec-$myName" ip route replace default dev "veth-$myName"
	myAddress=2
done
