#!/usr/bin/python3
"""FTP server for the tests (Debian's python3-pyftpdlib): one user over one folder on 127.0.0.1.

usage: ftpserver.py PORT FOLDER USER PASS [plain|explicit|implicit CERT.pem]
pyftpdlib serves explicit FTPS (AUTH TLS); implicit FTPS is its TLS handler securing the control
connection as soon as a client connects, before the 220 banner.
Listing a folder named "gone" ends the server there: the tests' server gone mid-listing.
Server to server (FXP): pyftpdlib closes a data connection that has data before the client's STOR
(it takes that for a hang-up); here it waits for the STOR, as other servers do.
"""
import os
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import DTPHandler, FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer


class ImplicitTLSHandler(TLS_FTPHandler):
    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)

    def ftp_AUTH(self, line):
        self.respond("503 Already using TLS.")


def readable(self):
    if not self.receive and not self._initialized:
        self.modify_ioloop_events(0)  # enable_receiving (STOR) asks for reading again
    return self.receive


DTPHandler.readable = readable


def dies_on(name):
    listing = getattr(FTPHandler, name)

    def command(self, path):
        if os.path.basename(path.rstrip("/")) == "gone":
            os._exit(1)
        return listing(self, path)
    setattr(FTPHandler, name, command)


for name in ("ftp_LIST", "ftp_NLST", "ftp_MLSD"):
    dies_on(name)

port, folder, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
mode = sys.argv[5] if len(sys.argv) > 5 else "plain"
handler = {"plain": FTPHandler, "explicit": TLS_FTPHandler, "implicit": ImplicitTLSHandler}[mode]
if mode != "plain":
    handler.certfile = sys.argv[6]
handler.authorizer = DummyAuthorizer()
handler.authorizer.add_user(user, password, folder, perm="elradfmwMT")
handler.banner = "test server ready"
FTPServer(("127.0.0.1", port), handler).serve_forever()
