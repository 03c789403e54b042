# Stand-in for a device on the network, not part of the program: it sends the UDP announcement
# that a device sends, its FIELDs joined by the 0x02 character, three times, one second apart.
# Each --from address (127.0.0.2, 127.0.0.3, ...) is one device, as the program lists one row per
# source address.
import argparse
import socket
import time

parser = argparse.ArgumentParser()
parser.add_argument("--from", dest="source", default="127.0.0.2")
parser.add_argument("--to", default="127.0.0.1")
parser.add_argument("fields", nargs="+", metavar="FIELD")
args = parser.parse_args()

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind((args.source, 0))
for i in range(3):
    if i:
        time.sleep(1)
    sock.sendto("\x02".join(args.fields).encode("ascii"), (args.to, 14675))
