#!/usr/bin/env python3
"""Stand-in for the Secutest tester, for tests and tries only: not the device, no measurements.

Usage: secutest_device.py LINK psi|main MEMORY

Opens a pseudo-terminal, links its slave end to LINK (open it as the serial port) and answers each
CR-terminated command in the device's message format, <OPERATION><ADDRESS><OPERATOR>[PARAMETERS]
$<CHKSUM>, from the records of MEMORY (lines tagged WER, FKT or PRX; a PRX line holds its x, y and
z parts separated by '|'). 'psi' answers as a tester with the PSI module, 'main' as one without it.
Every reply ends in $<CHKSUM>, CR LF and XON. Each command received is printed to stderr.
"""
import os
import re
import sys
import tty

XON = '\x11'


def chksum(text):
    return '%02X' % (sum(text.encode('ascii')) % 256)


def sign(text):
    return text + '$' + chksum(text + '$')


def records(memory, tag):
    return [line[len(tag) + 1:] for line in memory if line.startswith(tag + ' ')]


def answer(cmd, mode, memory):
    """The reply to one command, or None for no reply."""
    if cmd == 'II':
        return None
    head = re.match(r'([A-Z]+)([^?!=$]*)[?!=]', cmd)
    nak = sign('N' + (head.group(2) if head else ''))
    beep = re.fullmatch(r'BEEP!(\d+)([0-9A-F]{2})', cmd)
    if beep:
        return sign('Y') if beep.group(2) == chksum('BEEP!' + beep.group(1)) else nak
    if '$' in cmd:
        body, sent = cmd.split('$', 1)
        if sent != chksum(body + '$') or mode != 'psi':
            return nak
        if body == 'IDN0?':
            return sign('IDN0=STAND-IN;SECUTEST;SECUTEST-PSI;1.00;0;0')
        if body == 'WERTE0?':
            wer = records(memory, 'WER')
            if not wer:
                return nak
            return ';'.join(sign(r) for r in ['WERTE0=' + wer[0]] + wer[1:])
        if body == 'FKT?':
            return ';'.join(sign(r) for r in records(memory, 'FKT')) or sign('')
        return nak
    if mode == 'main':
        prx = [r.split('|') for r in records(memory, 'PRX')]
        if cmd == 'PRX':
            return sign('PRXNx=x')
        if cmd == 'PRX?n':
            return sign('PRXx=%02d' % len(prx))
        part = re.fullmatch(r'PRX\?(\d+)([xyz])', cmd)
        if part and 1 <= int(part.group(1)) <= len(prx):
            i, which = int(part.group(1)), part.group(2)
            fields = prx[i - 1]['xyz'.index(which)]
            return sign('PRX%d%s=%s' % (i, which, fields if which == 'x' else '%d;%s' % (i, fields)))
    return nak


def main():
    link, mode, memory_file = sys.argv[1:4]
    with open(memory_file) as f:
        memory = [line.rstrip('\n') for line in f if line.strip()]
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    received = b''
    try:
        while True:
            received += os.read(master, 1024)
            while b'\r' in received:
                line, received = received.split(b'\r', 1)
                cmd = line.decode('ascii', 'replace').replace('\n', '')
                if not cmd:
                    continue
                print(cmd, file=sys.stderr, flush=True)
                reply = answer(cmd, mode, memory)
                if reply is not None:
                    os.write(master, (reply + '\r\n' + XON).encode('ascii'))
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
