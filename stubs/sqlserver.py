# SQL Server stand-in for the program's check: speaks just enough TDS for System.Data.SqlClient to
# log in and run a SELECT of @@ServerName, db_Name() and quoted literals joined by +.
# Usage: python3 stubs/sqlserver.py [server name, else the host name]; listens on 127.0.0.1:1433
import socket, socketserver, struct, sys

NAME = sys.argv[1] if len(sys.argv) > 1 else socket.gethostname()


def done(status, count):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


class Handler(socketserver.StreamRequestHandler):
    def send(self, payload):
        self.wfile.write(struct.pack('>BBHHBB', 4, 1, len(payload) + 8, 0, 1, 0) + payload)

    def handle(self):
        database, data = 'master', b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return
            kind, status, length = struct.unpack('>BBH4x', header)
            data += self.rfile.read(length - 8)
            if not status & 1:
                continue
            if kind == 0x12:
                self.send(b'\0\0\x0b\0\x06\x01\0\x11\0\x01\xff\x10\0\0\0\0\0\x02')
            elif kind == 0x10:
                offset, count = struct.unpack('<HH', data[68:72])
                database = data[offset:offset + 2 * count].decode('utf-16-le') or database
                ack = b'\x01\x74\0\0\x04\x07' + 'StandIn'.encode('utf-16-le') + b'\x10\0\0\0'
                self.send(b'\xad' + struct.pack('<H', len(ack)) + ack + done(0, 0))
            elif kind == 0x01:
                sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le').strip()
                names = {'@@servername': NAME, 'db_name()': database}
                value = ''.join(names.get(t.strip().lower(), t.strip()[1:-1]) for t in sql[6:].split('+'))
                value = value.encode('utf-16-le')
                self.send(b'\x81\x01\0\0\0\0\0\0\0\xe7\x40\x1f\x09\x04\xd0\0\x34\0'
                          + b'\xd1' + struct.pack('<H', len(value)) + value + done(0x10, 1))
            data = b''


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
