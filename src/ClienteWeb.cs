/*
 * Holds one connected web client's state for the gateway: its per-type message filter, its read
 * cursor into the gateway's shared message log, its own Linker, and the pieces of a project file.
 * Saving builds four text sections split by a fixed divider, encrypts them and writes the file.
 * Opening splits plain text on the same divider and hands the sections to the Linker, which
 * replays the added points and unions.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace WindowsService3
{
    public class ClienteWeb
    {
        public string Name { get; set; }
        public bool Online { get; set; }
        public List<bool> MensajesARecibir { get; set; }
        public int LastMessageId { get; set; }
        public Linker linker { get; set; }
        public Gateway parentGW { get; set; }
        public string SaveSVGString { get; set; }
        public string SaveUnionesSting { get; set; }
        public string SaveConfig { get; set; }
        //0 debse
        //1 broadcast
        //2 responses
        //3 machinenotconnected
        //4 config
        //5 machinestatus
        //6 machineerraqmessage
        //7 putGcodereqmessage

        public ClienteWeb(string Nombre, bool Onl, int FirstMsg, Gateway parent)
        {
            // Twenty flags indexed by message type, and only types 0 to 3 start enabled.
            // Gateway.SendETA reads index 10 plus a machine slot, so slot 2 uses flag 12, and a
            // type of 20 or more throws in WantMessage.
            MensajesARecibir = new List<bool> { true, true, true, true, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false };
            LastMessageId = 0;
            Name = Nombre;
            Online = Onl;
            // Overwrites the zero above with the cursor the gateway passes in, its log length, so
            // the client only reads messages posted after it joined.
            LastMessageId = FirstMsg;
            linker = new Linker(parent);
            parentGW = parent;
        }
        public bool GetReceiveDebug()
        {
            return MensajesARecibir[0];
        }
        public void SetReceiveDebug(bool Opt)
        {
            MensajesARecibir[0] = Opt;
        }
        public bool GetReceiveBroadcast()
        {
            return MensajesARecibir[1];
        }
        public void SetReceiveBroadcast(bool Opt)
        {
            MensajesARecibir[1] = Opt;
        }
        public bool GetReceiveResponses()
        {
            return MensajesARecibir[2];
        }
        public void SetReceiveResponses(bool Opt)
        {
            MensajesARecibir[2] = Opt;
        }
        public bool WantMessage(int type)
        {
            return MensajesARecibir[type];
        }
        public void SetLinkerInput(string LinkerInput)
        {
            linker.SetInput(LinkerInput);
        }
        public void SetLinkerInputPaths(string LinkerInput)
        {
            linker.SetInputPaths(LinkerInput);
        }
        public int getLinkerProgress()
        {
            return linker.getProgress();
        }
        public string getLinkerResults()
        {
            // Results are read only after the contour drops its accumulated final unions and
            // rejoins internal points from 0.
            linker.ContornoInicial.BorrarUnionesFinalesAcumuladas();
            linker.ContornoInicial.UnirPuntosInternos(0);
            return linker.getResults();
        }
        public string getSaveString(string DatosExtra)
        {
            string pattern = "\n||-------------------------------------||\n";
            string content = "";
            content += this.SaveSVGString;
            content += pattern;
            // Each section sits in its own try, so a failing section is left empty while its
            // divider is still written, which keeps four sections for OpenSavedFile.
            try
            {
                content += linker.PuntosAgregados;

            }
            catch
            {

            }

            content += pattern;
            try
            {

                content += linker.ContornoInicial.ObtenerCadenaGuardado("-1");

            }
            catch
            {

            }
            content += pattern;
            try
            {
                content += DatosExtra;
            }
            catch
            {

            }
            return content;
        }
        public void SaveFile(string filename)
        {
            // The argument carries "path}extra": text before the first '}' is the file name and
            // the rest becomes the fourth section. Without a '}', IndexOf gives -1 and Substring
            // throws.
            string NombreArchivo = filename.Substring(0, filename.IndexOf('}'));
            string DatosExtra = filename.Substring(filename.IndexOf('}') + 1);
            string content = getSaveString(DatosExtra);
            System.IO.File.WriteAllText(NombreArchivo, EncDec.Encrypt(content, "ENCRYPTION_PASSWORD_PLACEHOLDER"));



        }



        public void OpenSavedFile(int Usr,string FileCont)
        {
            // Splits into at most four parts on the divider without its newlines, so sections keep
            // their surrounding line breaks, which SetSavedInput trims where it parses.
            string[] SplittedCont = FileCont.Split(new string[]{ "||-------------------------------------||" }, 4, StringSplitOptions.None);
            this.linker.parentGW.NewMsg(0, "A: " + SplittedCont[0]);
            this.linker.parentGW.NewMsg(0, "B: '" + SplittedCont[1] + "'");
            this.linker.parentGW.NewMsg(0, "C: " + SplittedCont[2]);
            this.linker.SetSavedInput(Usr,SplittedCont);
        }
    }
}
