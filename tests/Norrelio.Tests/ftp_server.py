# An FTP server for the tests and for trying the FTP part by hand: Debian's pyftpdlib serving
# <root> on 127.0.0.1:<port> to user u, password secret (read and write); with a PEM certificate
# and key it speaks FTPS (explicit TLS). Usage: ftp_server.py <port> <root> [cert.pem key.pem]
import logging, sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

logging.basicConfig(level=logging.DEBUG, stream=sys.stderr)
authorizer = DummyAuthorizer()
authorizer.add_user("u", "secret", sys.argv[2], perm="elradfmw")
handler = FTPHandler
if len(sys.argv) > 4:
    handler = TLS_FTPHandler
    handler.certfile, handler.keyfile = sys.argv[3], sys.argv[4]
handler.authorizer = authorizer
handler.auth_failed_timeout = 0.1  # answer a wrong password at once
FTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
