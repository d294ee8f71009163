/*
 * Runs GRBL machines found on serial ports as numbered slots and streams G-code to each one line
 * at a time. Inicializar probes each free port with a soft reset, stores a Maquina at the slot the
 * gateway hands out and starts an Escuchar thread for it. That thread passes each answer line to
 * Atender, which matches ok or error: with the oldest entry of Pendientes and, while a job runs,
 * has Siguiente send the next line. The public slot commands (load, start, pause, stop, speed,
 * jog) change the same per-machine state under Maquina.Lock. Quitar empties the slot and frees it
 * in the gateway when a port fails or the service stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace WindowsService3
{
    /// <summary>
    /// The service: serves the web client over WebSocket and drives up to 10 GRBL machines on the
    /// serial ports, one slot each.
    /// </summary>
    public class WindowsService3 : ServiceBase
    {
        SocketServer server;
        /// <summary>
        /// Indexed by slot: a held machine sits at Maquinas[m.Slot], and null marks a free slot.
        /// </summary>
        readonly Maquina[] Maquinas = new Maquina[10];

        /// <summary>
        /// State of one machine; the listener thread and the slot commands change its streaming
        /// fields while holding Lock.
        /// </summary>
        class Maquina
        {
            public SerialPort Puerto;
            public int Slot;
            public string Nombre;
            public string Estado = "Idle"; //Idle, Run, Pause
            public List<string> Buffer = new List<string>();
            public int LineaActual; //Siguiente línea del buffer a enviar
            public int LineasHechas; //Líneas del buffer ya respondidas
            /// <summary>
            /// Atender pops the head for each ok or error, so entries must be queued in the order
            /// lines are written; Siguiente sends nothing while the queue is not empty, which keeps
            /// one line in flight.
            /// </summary>
            public Queue<bool> Pendientes = new Queue<bool>(); //Líneas enviadas sin respuesta, true si son del buffer
            public string NuevaVelocidad; //Línea F a enviar antes de la siguiente del buffer
            public bool Desbloquear; //Enviar $X tras el reinicio
            public double Velocidad = 350;
            /// <summary>
            /// Starts at DateTime.MinValue, so the first Informar call for a machine always sends.
            /// </summary>
            public DateTime UltimoEstado;
            public readonly object Lock = new object();
        }

        public WindowsService3()
        {
            ServiceName = "WindowsService3";
        }

        protected override void OnStart(string[] args)
        {
            server = new SocketServer(this);
        }

        /// <summary>
        /// Closing each port also ends its Escuchar thread, whose own call to Quitar then finds the
        /// slot already emptied.
        /// </summary>
        protected override void OnStop()
        {
            server.Stop = true;
            foreach (Maquina m in Maquinas.Where(m => m != null))
            {
                Quitar(m);
            }
        }

        /// <summary>
        /// Each serial port that no machine holds yet becomes a machine when GRBL answers a soft
        /// reset with its banner.
        /// </summary>
        public void Inicializar()
        {
            foreach (string NombrePuerto in SerialPort.GetPortNames())
            {
                if (Maquinas.Any(m => m != null && m.Puerto.PortName == NombrePuerto))
                {
                    continue;
                }
                SerialPort puerto = new SerialPort(NombrePuerto, 115200, Parity.None, 8, StopBits.One);
                puerto.NewLine = "\n";
                // The short timeout lets EsperarGrbl check its two-second deadline between reads.
                puerto.ReadTimeout = 500;
                try
                {
                    puerto.Open();
                    // Ctrl-X is GRBL's soft reset; a GRBL controller answers it with a startup
                    // line beginning with Grbl.
                    puerto.Write("\x18");
                    if (!EsperarGrbl(puerto))
                    {
                        puerto.Close();
                        continue;
                    }
                }
                catch
                {
                    // Any failure to open, write or read the port skips it, and the port is
                    // disposed.
                    puerto.Dispose();
                    continue;
                }
                int slot = server.gateway.AddMachine();
                // A slot at or past the array's ten ends the scan: this port is closed and later
                // ports are not probed.
                if (slot >= Maquinas.Length)
                {
                    puerto.Close();
                    return;
                }
                // Escuchar blocks on BaseStream.Read until data arrives or the port closes.
                puerto.ReadTimeout = SerialPort.InfiniteTimeout;
                Maquina nueva = new Maquina { Puerto = puerto, Slot = slot, Nombre = server.gateway.GetMachineName(NombrePuerto) };
                Maquinas[slot] = nueva;
                // A background thread does not keep the process alive once the service stops.
                new Thread(() => Escuchar(nueva)) { IsBackground = true }.Start();
            }
        }

        private static bool EsperarGrbl(SerialPort puerto)
        {
            // Lines not starting with Grbl are skipped and read timeouts just loop until the
            // deadline; other exceptions go up to the catch in Inicializar.
            DateTime limite = DateTime.Now.AddSeconds(2);
            while (DateTime.Now < limite)
            {
                try
                {
                    if (puerto.ReadLine().StartsWith("Grbl"))
                    {
                        return true;
                    }
                }
                catch (System.TimeoutException)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the machine's answers: each ok or error: answers the oldest line sent, and a running
        /// job sends its next line. A port that fails or ends drops the machine.
        /// </summary>
        private void Escuchar(Maquina m)
        {
            try
            {
                byte[] bytes = new byte[256];
                string recibido = "";
                int leidos;
                // Bytes are gathered until a newline; each complete line is trimmed, which drops a
                // carriage return, and handled, while a partial tail waits for the next read.
                // Reading ok\r\nok handles ok and keeps ok until its newline comes. Read returning
                // 0 or throwing ends the loop.
                while ((leidos = m.Puerto.BaseStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    recibido += Encoding.ASCII.GetString(bytes, 0, leidos);
                    for (int fin = recibido.IndexOf('\n'); fin != -1; fin = recibido.IndexOf('\n'))
                    {
                        Atender(m, recibido.Substring(0, fin).Trim());
                        recibido = recibido.Substring(fin + 1);
                    }
                }
            }
            catch
            {
            }
            Quitar(m);
        }

        private void Atender(Maquina m, string linea)
        {
            lock (m.Lock)
            {
                string EstadoAnterior = m.Estado;
                // After a Stop the reset banner triggers $X, GRBL's alarm unlock; its ok later
                // pops a queue entry that is not counted as a buffer line.
                if (linea.StartsWith("Grbl") && m.Desbloquear)
                {
                    m.Desbloquear = false;
                    Enviar(m, "$X", false);
                }
                else if ((linea.StartsWith("ok") || linea.StartsWith("error:")) && m.Pendientes.Count > 0)
                {
                    if (m.Pendientes.Dequeue())
                    {
                        m.LineasHechas++;
                    }
                    if (m.Estado == "Run")
                    {
                        Siguiente(m);
                    }
                    // The state changes here only when Siguiente finished the buffer, which forces
                    // a message; otherwise Informar limits messages to about one per second.
                    Informar(m, m.Estado != EstadoAnterior);
                }
            }
        }

        /// <summary>
        /// Sends at most one line, and only when no answer is awaited. A pending feed line goes
        /// first and is not counted in LineasHechas. With a 4-line buffer, the fourth ok empties
        /// the queue with LineaActual at 4, equal to Count, so this call sets Idle.
        /// </summary>
        private void Siguiente(Maquina m)
        {
            if (m.Pendientes.Count > 0)
            {
                return;
            }
            if (m.NuevaVelocidad != null)
            {
                Enviar(m, m.NuevaVelocidad, false);
                m.NuevaVelocidad = null;
            }
            else if (m.LineaActual < m.Buffer.Count)
            {
                Enviar(m, m.Buffer[m.LineaActual++], true);
            }
            else
            {
                m.Estado = "Idle";
            }
        }

        private bool Enviar(Maquina m, string linea, bool DelBuffer)
        {
            // The queue entry is added only after a successful write; on a failed write Escribir
            // has already removed the machine.
            if (Escribir(m, linea + "\n"))
            {
                m.Pendientes.Enqueue(DelBuffer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes with no queue entry, as used for the GRBL realtime characters ~, ! and Ctrl-X,
        /// which get no ok back.
        /// </summary>
        private bool Escribir(Maquina m, string texto)
        {
            try
            {
                m.Puerto.Write(texto);
                return true;
            }
            catch
            {
                Quitar(m);
                return false;
            }
        }

        private void Quitar(Maquina m)
        {
            lock (Maquinas)
            {
                // The identity check means a second call for the same machine, or a call for a
                // machine already replaced in its slot, leaves the slot and the gateway alone; the
                // port close is still attempted and its errors are ignored.
                if (Maquinas[m.Slot] == m)
                {
                    Maquinas[m.Slot] = null;
                    server.gateway.FreeMachine(m.Slot);
                }
            }
            try
            {
                m.Puerto.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Status message of type 10 + slot and the ETA, on each change of state and about once a
        /// second while lines are done.
        /// </summary>
        private void Informar(Maquina m, bool CambioDeEstado)
        {
            // Two answers 0.4 s apart without a state change send one message, not two.
            if (!CambioDeEstado && DateTime.Now - m.UltimoEstado < TimeSpan.FromSeconds(1))
            {
                return;
            }
            m.UltimoEstado = DateTime.Now;
            // The message type is 10 plus the slot, so slot 2 reports as 12; the text is
            // MachineStatus}slot}state}done}total.
            server.gateway.NewMsg(10 + m.Slot, "MachineStatus}" + m.Slot + "}" + m.Estado + "}" + m.LineasHechas + "}" + m.Buffer.Count);
            try
            {
                server.gateway.SendETA(m.Slot, m.LineasHechas, m.Velocidad);
            }
            catch
            {
                //El cliente que sigue esta máquina no tiene un camino cargado
            }
        }

        private Maquina Obtener(int Slot)
        {
            // Out-of-range slots read as empty, so callers only check for null.
            return Slot >= 0 && Slot < Maquinas.Length ? Maquinas[Slot] : null;
        }

        public string GetMachineList()
        {
            // One slot,name,state; entry per machine in slot order, or an empty string when no
            // machine is held.
            return string.Concat(Maquinas.Where(m => m != null).Select(m => m.Slot + "," + m.Nombre + "," + m.Estado + ";"));
        }

        public string IsMachineReadyToReceive(int Slot)
        {
            Maquina m = Obtener(Slot);
            if (m == null)
            {
                return "No machine in slot " + Slot;
            }
            // Run and Pause both answer Busy.
            return m.Estado == "Idle" ? "Ok" : "Busy";
        }

        public bool LoadGcodeBuffer(int Slot, string Gcode)
        {
            Maquina m = Obtener(Slot);
            if (m == null)
            {
                return false;
            }
            lock (m.Lock)
            {
                if (m.Estado != "Idle")
                {
                    return false;
                }
                // Lines are trimmed and blank ones dropped, so X1 Y1\r\n\nX2 gives two lines.
                // LineaActual and LineasHechas are left as they are; Start from Idle resets them.
                m.Buffer = Gcode.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
                return true;
            }
        }

        /// <summary>
        /// False when the slot holds no machine or the stop could not be written to it.
        /// </summary>
        public bool MachCmd(int Slot, string Cmd)
        {
            Maquina m = Obtener(Slot);
            if (m == null)
            {
                return false;
            }
            // Only the Stop write sets this; the results of the ~ and ! writes are not returned.
            bool Enviado = true;
            lock (m.Lock)
            {
                switch (Cmd)
                {
                    case "Start":
                        // Resume sends ~, GRBL's cycle start. Siguiente sends the next line only
                        // if the answer to the line in flight during the pause has already come;
                        // otherwise that answer resumes streaming.
                        if (m.Estado == "Pause")
                        {
                            m.Estado = "Run";
                            Escribir(m, "~");
                            Siguiente(m);
                        }
                        else if (m.Estado == "Idle" && m.Buffer.Count > 0)
                        {
                            m.LineaActual = 0;
                            m.LineasHechas = 0;
                            m.Estado = "Run";
                            Siguiente(m);
                        }
                        break;
                    case "Pause":
                        if (m.Estado == "Run")
                        {
                            m.Estado = "Pause";
                            // ! is GRBL's feed hold; streaming stops because Atender calls
                            // Siguiente only in Run.
                            Escribir(m, "!");
                        }
                        break;
                    case "Stop":
                        m.Estado = "Idle";
                        m.Buffer = new List<string>();
                        m.Pendientes.Clear();
                        m.NuevaVelocidad = null;
                        // With the queue emptied, this flag makes the banner that follows the
                        // reset send $X.
                        m.Desbloquear = true;
                        Enviado = Escribir(m, "\x18");
                        break;
                }
                // Every command, even an unknown one or a Start that changes nothing, ends with a
                // forced status message.
                Informar(m, true);
            }
            return Enviado;
        }

        public void SetMachineStartSpeed(int Slot, string Speed)
        {
            Maquina m = Obtener(Slot);
            if (m != null)
            {
                // Parsed with the invariant culture, so 350.5 always uses a dot; text that is not
                // a number throws FormatException.
                m.Velocidad = Convert.ToDouble(Speed, CultureInfo.InvariantCulture);
            }
        }

        public void ChangeSpeed(int Slot, double Speed)
        {
            Maquina m = Obtener(Slot);
            if (m == null)
            {
                return;
            }
            lock (m.Lock)
            {
                m.Velocidad = Speed;
                // Idle only keeps the feed for later jobs and jogs. While running, the F line
                // (500.5 gives F500.5) goes out now if no answer is awaited, or else after the
                // current answer; while paused, it waits for Start.
                if (m.Estado != "Idle")
                {
                    m.NuevaVelocidad = "F" + Speed.ToString(CultureInfo.InvariantCulture);
                    if (m.Estado == "Run")
                    {
                        Siguiente(m);
                    }
                }
            }
        }

        public bool Jog(int Slot, double x, double y)
        {
            Maquina m = Obtener(Slot);
            if (m == null)
            {
                return false;
            }
            lock (m.Lock)
            {
                // Jogs only when Idle: x 0.5, y 0 at feed 350 sends $J=G91 X0.5 Y0 F350, a GRBL
                // jog relative to the current position. Its ok pops an entry that is not a buffer
                // line.
                return m.Estado == "Idle" && Enviar(m, "$J=G91 X" + x.ToString(CultureInfo.InvariantCulture) + " Y" + y.ToString(CultureInfo.InvariantCulture) + " F" + m.Velocidad.ToString(CultureInfo.InvariantCulture), false);
            }
        }
    }
}
