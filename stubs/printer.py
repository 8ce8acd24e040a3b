#!/usr/bin/env python3
"""Printer stand-in: plays a TSPL label printer, which is a device and can't be had here.

It listens on a TCP port (a network printer) and/or a Unix socket path (a USB printer, placed at
$STANDIN_HOST/usb/<device id>), appends every byte it receives to a file, and answers the
queries the program sends: ESC ! S with STX, its four status bytes, ETX; ~!T with its model
name; OUT _SERIAL$ with its serial number.

  python3 stubs/printer.py --port 9100 --unix /tmp/host/usb/USB#VID_1203&PID_0230#A1 --out received.bin
"""
import argparse
import os
import socket
import threading

p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
p.add_argument("--port", type=int, help="TCP port on 127.0.0.1")
p.add_argument("--unix", help="Unix socket path")
p.add_argument("--out", default="printer-received.bin", help="file that collects every byte received")
p.add_argument("--status", default="@@@@", help="four status bytes (@@@@ is ready)")
p.add_argument("--name", default="TSPL-PRINTER", help="model name")
p.add_argument("--serial", default="SN0000001", help="serial number")
args = p.parse_args()
lock = threading.Lock()
QUERIES = {b"\x1b!S": b"\x02" + args.status.encode("latin-1") + b"\x03",
           b"~!T\r\n": args.name.encode() + b"\r\n",
           b"OUT _SERIAL$\r\n": args.serial.encode() + b"\r\n"}


def serve(conn):
    pending = b""
    with conn:
        while True:
            try:
                data = conn.recv(65536)
            except ConnectionResetError:
                return
            if not data:
                return
            with lock, open(args.out, "ab") as f:
                f.write(data)
            pending += data
            while True:
                hits = [(pending.find(query), query) for query in QUERIES if query in pending]
                if not hits:
                    break
                at, query = min(hits)
                conn.sendall(QUERIES[query])
                pending = pending[at + len(query):]
            pending = pending[-16:]


def listen(server):
    server.listen()
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


servers = []
if args.port:
    tcp = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    tcp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    tcp.bind(("127.0.0.1", args.port))
    servers.append(tcp)
if args.unix:
    if os.path.exists(args.unix):
        os.unlink(args.unix)
    unix = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    unix.bind(args.unix)
    servers.append(unix)
if not servers:
    p.error("give --port and/or --unix")
for s in servers[1:]:
    threading.Thread(target=listen, args=(s,), daemon=True).start()
listen(servers[0])
