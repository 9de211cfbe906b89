"""Stand-in mail server on Python's own smtpd: saves each message it receives as a file in a folder.
Usage: smtp.py PORT FOLDER"""
import asyncore
import os
import smtpd
import sys
import time


class Server(smtpd.SMTPServer):
    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        name = os.path.join(sys.argv[2], "%d.eml" % time.time_ns())
        with open(name, "wb") as f:
            f.write(data if isinstance(data, bytes) else data.encode())


Server(("127.0.0.1", int(sys.argv[1])), None, decode_data=False)
asyncore.loop()
