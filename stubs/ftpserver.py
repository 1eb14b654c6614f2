# FTP side of the update server stand-in: serves stubs/server on 127.0.0.1 to the user of stubs/ftp/ConnectionSettings.xml.
# Run with Debian's python3 (python3-pyftpdlib): /usr/bin/python3 stubs/ftpserver.py PORT
import os
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class Handler(FTPHandler):
    # Mono's FtpWebRequest sends SIZE without TYPE I, which pyftpdlib refuses in ASCII mode.
    def ftp_SIZE(self, path):
        mode, self._current_type = self._current_type, 'i'
        try:
            FTPHandler.ftp_SIZE(self, path)
        finally:
            self._current_type = mode


authorizer = DummyAuthorizer()
authorizer.add_user('cytetia', 'stand-in', os.path.join(os.path.dirname(os.path.abspath(__file__)), 'server'))
Handler.authorizer = authorizer
FTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
