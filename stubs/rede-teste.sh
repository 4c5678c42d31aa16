#!/usr/bin/env bash
# Stand-in network for the monitor and the scan (not a real network): two network namespaces
# joined by a veth pair. "nti-roteador" is the test router (10.199.77.1/28) and also holds the
# two "internet" addresses the probes are pointed at (10.199.78.1 and 10.199.78.2): it answers
# ping, runs dnsmasq as the DNS server (every name resolves to 10.199.78.1) and a TCP 443
# listener. "nti-cliente" (10.199.77.2/28) has it as default route and as the DNS server of its
# resolv.conf. The given command runs inside nti-cliente, so nothing it sends reaches this
# machine's own interface; everything is removed when it ends.
#   bash stubs/rede-teste.sh <comando> [args...]
#   REDE_SEM_DNS=1 bash stubs/rede-teste.sh ...   the router runs without its DNS server
# Inside, REDE_ROTEADOR, REDE_ALVO1 and REDE_ALVO2 hold those addresses.
set -u
[ $# -gt 0 ] || { echo "uso: $0 <comando> [args...]"; exit 2; }
C=nti-cliente R=nti-roteador
export REDE_ROTEADOR=10.199.77.1 REDE_ALVO1=10.199.78.1 REDE_ALVO2=10.199.78.2
desmontar() {
  [ -f /run/nti-443.pid ] && kill "$(cat /run/nti-443.pid)" 2>/dev/null
  [ -f /run/nti-dnsmasq.pid ] && kill "$(cat /run/nti-dnsmasq.pid)" 2>/dev/null
  rm -f /run/nti-443.pid /run/nti-dnsmasq.pid
  ip netns del $C 2>/dev/null; ip netns del $R 2>/dev/null
  rm -rf /etc/netns/$C
}
desmontar
trap desmontar EXIT
set -e
ip netns add $R
ip netns add $C
ip link add nti-c type veth peer name nti-r
ip link set nti-c netns $C
ip link set nti-r netns $R
ip -n $R link set lo up
ip -n $R addr add $REDE_ROTEADOR/28 dev nti-r
ip -n $R addr add $REDE_ALVO1/32 dev lo
ip -n $R addr add $REDE_ALVO2/32 dev lo
ip -n $R link set nti-r up
# a dead port must answer at once (ICMP unreachable), even in the scan's bursts
ip netns exec $R sysctl -qw net.ipv4.icmp_ratelimit=0 net.ipv4.icmp_msgs_per_sec=100000 net.ipv4.icmp_msgs_burst=100000
ip -n $C link set lo up
ip -n $C addr add 10.199.77.2/28 dev nti-c
ip -n $C link set nti-c up
ip -n $C route add default via $REDE_ROTEADOR
mkdir -p /etc/netns/$C
echo "nameserver $REDE_ROTEADOR" > /etc/netns/$C/resolv.conf
if [ -z "${REDE_SEM_DNS:-}" ]; then
  ip netns exec $R dnsmasq -u root --no-resolv --no-hosts --bind-interfaces --listen-address=$REDE_ROTEADOR \
    --address=/#/$REDE_ALVO1 --host-record=roteador.teste,$REDE_ROTEADOR --pid-file=/run/nti-dnsmasq.pid
fi
ip netns exec $R python3 -c '
import socket
s = socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
s.bind(("0.0.0.0", 443)); s.listen(64)
while True:
    c, _ = s.accept(); c.close()
' & echo $! > /run/nti-443.pid
# espera o vizinho responder (ARP do roteador na tabela do cliente)
for _ in 1 2 3 4 5 6 7 8 9 10; do ip netns exec $C ping -c1 -W1 $REDE_ROTEADOR >/dev/null 2>&1 && break; done
set +e
ip netns exec $C "$@"
