#!/usr/bin/env python3
"""Stand-in for a GRBL 1.1 CNC/laser controller on a USB serial port (a device, not rebuilt).

Opens a pseudo-terminal and links its slave end at the path it is given (e.g. /dev/ttyACM0), where
SerialPort.GetPortNames() finds it. It answers each line with ok or error:N, a move only after a
short time, keeps the position, acts at once on ?, ! (hold), ~ (resume) and Ctrl-X (reset, with
the banner, and a lock until $X when it was moving). It prints each line it takes, each error it
answers, and <hold>, <resume> and <reset> for !, ~ and Ctrl-X.

Usage: grbl_standin.py /dev/ttyACM0 [seconds per move]
Mono needs stubs/ptyioctl.so preloaded to open the pseudo-terminal.
"""
import os, pty, queue, re, signal, sys, threading, time, tty

BANNER = b"\r\nGrbl 1.1f ['$' for help]\r\n"
WORD = re.compile(r'([A-Z])([-+]?(?:\d+\.?\d*|\.\d+))')


class Grbl:
    def __init__(self, fd, move_time):
        self.fd, self.move_time = fd, move_time
        self.lines = queue.Queue()
        self.state = 'Idle'
        self.pos = {'X': 0.0, 'Y': 0.0, 'Z': 0.0}
        self.relative = False
        self.generation = 0  # grows on each reset, so a line that was running is dropped
        self.resumed = threading.Event()
        self.resumed.set()
        self.lock = threading.Lock()

    def write(self, text):
        with self.lock:
            os.write(self.fd, text.encode() if isinstance(text, str) else text)

    def log(self, text):
        print(text, flush=True)

    def realtime(self, ch):
        if ch == '?':
            p = self.pos
            self.write('<%s|MPos:%.3f,%.3f,%.3f|FS:0,0>\r\n' % (self.state, p['X'], p['Y'], p['Z']))
        elif ch == '!':
            self.log('<hold>')
            if self.state == 'Run':
                self.state = 'Hold:0'
            self.resumed.clear()
        elif ch == '~':
            self.log('<resume>')
            if self.state.startswith('Hold'):
                self.state = 'Run'
            self.resumed.set()
        elif ch == '\x18':
            self.log('<reset>')
            self.generation += 1
            while not self.lines.empty():
                self.lines.get_nowait()
            moving = self.state in ('Run', 'Hold:0')
            self.state = 'Alarm' if moving or self.state == 'Alarm' else 'Idle'
            self.resumed.set()
            self.write(BANNER)
            if self.state == 'Alarm':
                self.write("[MSG:'$H'|'$X' to unlock]\r\n")

    def reader(self):
        line = ''
        while True:
            data = os.read(self.fd, 1024).decode('ascii', 'replace')
            for ch in data:
                if ch in '?!~\x18':
                    self.realtime(ch)
                elif ch == '\n':
                    self.lines.put((self.generation, line.strip()))
                    line = ''
                elif ch != '\r':
                    line += ch

    def worker(self):
        while True:
            generation, line = self.lines.get()
            if generation != self.generation:
                continue
            self.log(line)
            answer = self.execute(line, generation)
            if answer and generation == self.generation:
                if answer.startswith('error'):
                    self.log(answer)
                self.write(answer + '\r\n')

    def execute(self, line, generation):
        text = line.replace(' ', '').upper()
        if text == '$X':
            if self.state == 'Alarm':
                self.state = 'Idle'
                self.write('[MSG:Caution: Unlocked]\r\n')
            return 'ok'
        if self.state == 'Alarm':
            return 'error:9'
        jog = text.startswith('$J=')
        if jog:
            text = text[3:]
        elif text.startswith('$'):
            return 'ok' if text == '$' else 'error:3'
        words = WORD.findall(text)
        if ''.join(letter + value for letter, value in words) != text:
            return 'error:2' if text and text[0].isalpha() else 'error:1'
        relative = self.relative
        target = dict(self.pos)
        moved = False
        for letter, value in words:
            number = float(value)
            if letter == 'G' and number == 90:
                relative = False
            elif letter == 'G' and number == 91:
                relative = True
            elif letter in target:
                target[letter] = (target[letter] if relative else 0) + number
                moved = True
        if 'G92' in ['G%g' % float(v) for l, v in words if l == 'G']:
            self.pos = target  # G92 only names the current position
            return 'ok'
        if not jog:
            self.relative = relative
        if moved:
            if self.state == 'Idle':
                self.state = 'Jog' if jog else 'Run'
            time.sleep(self.move_time)
            self.resumed.wait()
            if generation != self.generation:
                return None
            self.pos = target
            if self.lines.empty() and self.state in ('Run', 'Jog'):
                self.state = 'Idle'
        return 'ok'


def main():
    path = sys.argv[1]
    move_time = float(sys.argv[2]) if len(sys.argv) > 2 else 0.2
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    signal.signal(signal.SIGTERM, lambda *args: sys.exit(0))
    grbl = Grbl(master, move_time)
    threading.Thread(target=grbl.worker, daemon=True).start()
    try:
        grbl.reader()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(path)


if __name__ == '__main__':
    main()
