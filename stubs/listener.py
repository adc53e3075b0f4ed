# Stand-in for the UDP listener that WiimoteUDPMonitor talks to, which is another program.
# It binds UDP 127.0.0.1:9050, prints each message that arrives, one a line, and answers the
# greeting "I HAS MANY DATAS. U WANT?" with "I CAN HAS DATAS?" on 127.0.0.1:9051.
import socket

GREETING = "I HAS MANY DATAS. U WANT?"
REPLY = "I CAN HAS DATAS?"

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind(("127.0.0.1", 9050))
while True:
    data, sender = sock.recvfrom(512)
    message = data.decode("ascii")
    print(message, flush=True)
    if message == GREETING:
        sock.sendto(REPLY.encode("ascii"), ("127.0.0.1", 9051))
