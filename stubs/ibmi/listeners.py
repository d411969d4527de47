# Stand-in for the IBM i host servers that are not the database server: the signon
# server (8476) and the central server (8470). The connection preflight only asks
# whether these ports answer, so each listener accepts a connection and closes it.
# Usage: python3 listeners.py PIDFILE ADDRESS PORT [PORT...]   (runs until killed)
import os
import socket
import sys
import threading


def serve(address, port):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind((address, port))
    server.listen(64)
    while True:
        client, _ = server.accept()
        client.close()


def main():
    with open(sys.argv[1], "w") as pidfile:
        pidfile.write(str(os.getpid()))
    address = sys.argv[2]
    ports = [int(p) for p in sys.argv[3:]]
    threads = [threading.Thread(target=serve, args=(address, p), daemon=True) for p in ports]
    for t in threads:
        t.start()
    for t in threads:
        t.join()


main()
