#!/usr/bin/env python3
# Stand-ins for the firmware's serial devices (run by stubs/start.sh in the run folder). Each is a
# pseudo-terminal whose link the firmware opens by its port name:
#   COM1, the Bluetooth console: relays bytes to and from the link `console`, which the user reads
#     and writes; output that nobody reads within half a second is dropped, as a radio link with no
#     peer drops it. All that the firmware sends is also kept in the file console.log.
#   COM2, the Elmo motor controller: records every command it receives (ended by ';') one a line,
#     behind the time, in the file elmo-commands.
#   COM3, the DGH pressure module: answers each $1RD request (ended by CR) with the module's
#     reading from the file dgh-reading, as *1R, the reading in 8 characters, a space and CR. An
#     empty or unreadable file leaves the last good reading in place.
import os, pty, select, termios, time, tty

def open_link(name):
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.symlink(os.ttyname(slave), name)
    os.set_blocking(master, False)
    return master, slave  # the slave stays open here, so a peer that closes it hangs up nothing

def write(fd, data):
    try:
        os.write(fd, data)
    except BlockingIOError:
        pass

(com1, _), (console, user), (elmo, _), (dgh, _) = (open_link(name) for name in ('COM1', 'console', 'COM2', 'COM3'))
transcript = open('console.log', 'ab', buffering=0)
command, request, reading, sent = b'', b'', 0.0, 0.0
while True:
    for fd in select.select([com1, console, elmo, dgh], [], [])[0]:
        data = os.read(fd, 4096)
        if fd == com1:
            if time.monotonic() - sent > 0.5:
                termios.tcflush(user, termios.TCIFLUSH)
            sent = time.monotonic()
            write(console, data)
            transcript.write(data)
        elif fd == console:
            write(com1, data)
        elif fd == elmo:
            *commands, command = (command + data).split(b';')
            with open('elmo-commands', 'a') as log:
                for done in commands:
                    log.write(time.strftime('%H:%M:%S ') + done.decode() + ';\n')
        else:
            *requests, request = (request + data).split(b'\r')
            for done in requests:
                if done == b'$1RD':
                    try:
                        reading = float(open('dgh-reading').read())
                    except (OSError, ValueError):
                        pass
                    write(dgh, b'*1R%+08.3f \r' % reading)
