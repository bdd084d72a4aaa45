#!/bin/sh
# Stand-in network for runs and tests: runs a command in a private network namespace, so that
# nothing the program sends can leave this machine. The program sees one adapter, v0, up with the
# single address 192.0.2.1 and gateway 192.0.2.2; the peer namespace at 192.0.2.2 plays the LAN
# where the amplifier stand-in (stubs/FakeAmp) lives. With NETNS_PEER set, that command runs in
# the peer namespace beside the main one (for example the stand-in).
#   stubs/netns.sh [NETNS_PEER="mono FakeAmp.exe ..."] command args...
[ -n "$NETNS_INSIDE" ] || exec unshare -rnm env NETNS_INSIDE=1 sh "$0" "$@"
set -e
mount -t sysfs sysfs /sys
ip link set lo up
sysctl -qw net.ipv6.conf.all.disable_ipv6=1 net.ipv6.conf.default.disable_ipv6=1
unshare -n sleep infinity &
peer=$!
sleep 0.2
ip link add v0 type veth peer name v1 netns /proc/$peer/ns/net
ip addr add 192.0.2.1/24 dev v0
ip link set v0 up
nsenter --net=/proc/$peer/ns/net sh -c 'ip link set lo up; ip addr add 192.0.2.2/24 dev v1; ip link set v1 up'
ip route add default via 192.0.2.2
if [ -n "$NETNS_PEER" ]; then
    nsenter --net=/proc/$peer/ns/net sh -c "exec $NETNS_PEER" &
    peercmd=$!
    sleep 1
fi
set +e
"$@"
rc=$?
kill $peer $peercmd 2>/dev/null
exit $rc
