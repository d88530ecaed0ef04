/*
 * Controls a BluOS device over its HTTP interface and mirrors the device's state into the Player
 * base class. Commands are one-off synchronous GET requests through SendMessage, where an empty
 * result stands for any failure. StartListening creates the cancellation source and starts a task
 * that calls PollQueue once. PollQueue starts a single background loop that requests /Status with
 * the last etag, parses the XML in ReadValues and pushes each value into the base class's internal
 * setters, which raise the change events. StopListening clears both loop flags and cancels the
 * token, which also aborts a pending status request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using LogicModule.Nodes.Helpers;
using System.Xml.Serialization;
using System.IO;

namespace LORDARIO.BluOS
{
    public class BluOsPlayer : Player
    {
        /// <summary>
        /// Etag from the last parsed status, sent back in the next /Status request; empty until the
        /// first successful parse.
        /// </summary>
        String etag = "";
        /// <summary>
        /// Created by StartListening and cancelled by StopListening. PollQueue reads its token, so
        /// StartListening must have run first; before that the field is null.
        /// </summary>
        CancellationTokenSource src;
        /// <summary>
        /// Slave addresses for Group and UnGroup, which take a 1-based position into this list.
        /// </summary>
        List<SlavePlayer> slavePlayerList;
        /// <summary>
        /// Counts parsed status responses.
        /// </summary>
        int cnt = 0;
        /// <summary>
        /// Keeps PollQueue from starting another loop while set; cleared by StopListening or when
        /// the loop hits an exception.
        /// </summary>
        bool isPolling = false;
        /// <summary>
        /// Keeps StartListening from starting a second listening task while set.
        /// </summary>
        bool isStartListening = false;
        /// <summary>
        /// Milliseconds the polling loop waits after a failed status request before retrying, i.e.
        /// 10 seconds.
        /// </summary>
        int reconnectInterval = 10000;

        /// <summary>
        /// Uses port 11000 and leaves IPAddress unset, so it must be assigned before any request.
        /// </summary>
        public BluOsPlayer()
        {
            Port = 11000;
            slavePlayerList = new List<SlavePlayer>();
        }

        public BluOsPlayer(String ipAddress, int port)
        {
            IPAddress = ipAddress;
            Port = port;
            slavePlayerList = new List<SlavePlayer>();
        }

        /// <summary>
        /// Sends a synchronous GET and returns the response body. Any exception, such as a failed
        /// connection or an error status that HttpWebRequest reports as an exception, is swallowed
        /// and becomes an empty string; Group and UnGroup read that as failure, while the command
        /// methods ignore the result.
        /// </summary>
        internal override string SendMessage(string uri)
        {
            if (uri == null)
                throw new System.ArgumentNullException("Uri has not been provided");

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                using HttpWebResponse webResponse = (HttpWebResponse)request.GetResponse();
                Stream s = webResponse.GetResponseStream();
                using StreamReader readStream = new StreamReader(s);
                return readStream.ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal override void SendVolume(int value)
        {
            // Absolute level; the base class's SetVolume has already clamped it to 0..100 before
            // it arrives here.
            SendMessage($"http://{IPAddress}:{Port}/Volume?level={value}&tell_slaves=1");
        }

        public override void VolumeUp(int stepWidth=2)
        {
            // Relative change given in the device's db unit; the default step produces db=2.
            SendMessage($"http://{IPAddress}:{Port}/Volume?db={stepWidth}");
        }

        public override void VolumeDown(int stepWidth=2)
        {
            // The minus sign is part of the template, so the default step produces db=-2.
            SendMessage($"http://{IPAddress}:{Port}/Volume?db=-{stepWidth}");
        }

        internal override void SendMute(bool value)
        {
            SendMessage($"http://{IPAddress}:{Port}/Volume?mute={(value ? 1 : 0)}");
        }

        public override void Pause()
        {
            SendMessage($"http://{IPAddress}:{Port}/Pause");
        }

        public override void Play()
        {
            SendMessage($"http://{IPAddress}:{Port}/Play");
        }

        public override void Stop()
        {
            SendMessage($"http://{IPAddress}:{Port}/Stop");
        }

        public override void Next()
        {
            SendMessage($"http://{IPAddress}:{Port}/Skip");
        }

        public override void Previous()
        {
            SendMessage($"http://{IPAddress}:{Port}/Back");
        }

        public override void Preset(int id)
        {
            SendMessage($"http://{IPAddress}:{Port}/Preset?id={id}");
        }
        public override void PresetSkip(bool skip)
        {
            // true sends id=+1, false sends id=-1.
            SendMessage($"http://{IPAddress}:{Port}/Preset?id={(skip?"+1":"-1")}");
        }

        /// <summary>
        /// Every value not matched by the first two cases, including REPEAT_OFF, gives 2.
        /// </summary>
        internal int RepeatStateToInt(RepeatState repeatState)
        {
            switch (repeatState)
            {
                case RepeatState.REPEAT_ALL: return 0; //repeat=0 "Repeat entire play queue"
                case RepeatState.REPEAT_ONE: return 1; //repeat=1 "Repeat current song"
                default: return 2; //repeat=2 "No repeat"
            }
        }

        /// <summary>
        /// Inverse of RepeatStateToInt; any number other than 0 or 1 becomes REPEAT_OFF.
        /// </summary>
        internal RepeatState IntToRepeatState(int state)
        {
            switch (state)
            {
                case 0: return RepeatState.REPEAT_ALL;
                case 1: return RepeatState.REPEAT_ONE;
            }
            return RepeatState.REPEAT_OFF;
        }

        internal override void SendRepeat(RepeatState repeatState)
        {
            SendMessage($"http://{IPAddress}:{Port}/Repeat?state={RepeatStateToInt(repeatState).ToString()}");
        }

        internal override void SendShuffle(bool shuffle)
        {
            SendMessage($"http://{IPAddress}:{Port}/Shuffle?state={(shuffle?"1":"0")}");
        }

        /// <summary>
        /// Parses one /Status XML body and copies it into the base-class properties. Each internal
        /// setter raises its event only when the value differs, so an unchanged status raises
        /// nothing. On any exception, such as malformed XML or an unknown state name, the metadata
        /// is cleared and Title becomes Read Error; etag is then left as it was, so the next
        /// request repeats the previous one.
        /// </summary>
        private void ReadValues(String response)
        {
            try
            {
                //Umwandeln der xml in ein objekt
                XmlSerializer serializer = new XmlSerializer(typeof(status));
                status sta = null;
                using (StringReader reader = new StringReader(response))
                {
                    sta = (status)serializer.Deserialize(reader);
                }
                if (sta != null)
                {
                    // Stored before the other fields, so the next Status request carries this etag
                    // even if a later step fails.
                    etag = sta.Etag;
                    cnt++;

                    IsMuted = sta.Mute == 1;
                    VolumeState = sta.Volume;
                    Artist = sta.Artist;
                    Album = sta.Album;


                    if (sta.Image != null)
                    {
                        if (sta.Image.StartsWith("http"))
                        { 
                            CoverArtUrl = sta.Image;
                        }
                        else
                        {
                            CoverArtUrl = "http://" + this.IPAddress + ":" + this.Port + sta.Image;
                        }
                    }
                    Title = sta.Title1;
                    // connecting and stream count as playing as well; for states other than these
                    // and pause or stop, all three flags can be false.
                    IsPlaying = sta.State == bo_state.play || sta.State == bo_state.stream || sta.State == bo_state.connecting;

                    IsPaused = sta.State == bo_state.pause;
                    IsStopped = sta.State == bo_state.stop;

                    RepeatState = IntToRepeatState(sta.Repeat);
                    ShuffleState = sta.Shuffle == 1;

                    PresetState = sta.PresetID;

                    // Any non-empty groupName marks the player as grouped.
                    if (!String.IsNullOrEmpty(sta.GroupName)) IsGrouped = true;
                    else IsGrouped = false;

                    // Raises Initialized on the first successful parse only; later calls do
                    // nothing.
                    InitializeEvents();
                }
            }
            catch (Exception)
            {
                ClearMetaData();
                Title = "Read Error";
            }
        }

        /// <summary>
        /// Sets the four text fields to empty strings, so each raises its change event once if it
        /// held text.
        /// </summary>
        private void ClearMetaData()
        {
            Title = "";
            Artist = "";
            Album = "";
            CoverArtUrl = "";
        }

        //Wird intern benötigt, da die Slaves nicht als Player zur Verfügung stehen
        public void AppendSlave(String ipAdr, int port)
        {
            slavePlayerList.Add(new SlavePlayer(ipAdr, port));
        }

        public void ClearSlaves()
        {
            slavePlayerList.Clear();
        }

        /// <summary>
        /// Asks this device to add the slave at position playerNo, counted from 1. With two slaves,
        /// 1 and 2 are valid, while 0 or 3 return false without any request. An empty response
        /// means the request failed.
        /// </summary>
        public bool Group(int playerNo)
        {
            if (playerNo < 1 || playerNo > slavePlayerList.Count)
            {
                return false;
            }

            String slaveIP = slavePlayerList[playerNo - 1].IPAddress;
            int slavePort = slavePlayerList[playerNo - 1].Port;


            String result = SendMessage($"http://{IPAddress}:{Port}/AddSlave?slave={slaveIP}&port={slavePort}");
            if (result == "") return false;

            return true;
        }

        /// <summary>
        /// Same range check and failure rule as Group, but sends RemoveSlave.
        /// </summary>
        public bool UnGroup(int playerNo)
        {
            if (playerNo < 1 || playerNo > slavePlayerList.Count)
            {
                return false;
            }

            String slaveIP = slavePlayerList[playerNo - 1].IPAddress;
            int slavePort = slavePlayerList[playerNo - 1].Port;

            String result = SendMessage($"http://{IPAddress}:{Port}/RemoveSlave?slave={slaveIP}&port={slavePort}");
            if (result == "") return false;

            return true;
        }

        /// <summary>
        /// Like SendMessage, but aborts the request when ct is cancelled, so StopListening does not
        /// wait on a pending status request. The registration is disposed in finally so the
        /// callback does not outlive the call; disposing the default value does nothing. Any
        /// exception, including the one an abort causes, yields an empty string.
        /// </summary>
        private string HttpGetRequest(string url, CancellationToken? ct)
        {
            CancellationTokenRegistration registration = default;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (ct != null)
                {
                    registration = ct.GetValueOrDefault().Register(() => request.Abort());
                }

                request.Method = "GET";
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
                using StreamReader reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
            finally
            {
                registration.Dispose();
            }

        }

        /// <summary>
        /// Starts the polling loop only while isPolling is false and reads src, so StartListening
        /// has to run first. The loop ends when isPolling is cleared or the token is cancelled.
        /// </summary>
        private void PollQueue()
        {
            try
            {
                if (!this.isPolling)
                {
                    CancellationToken token = src.Token;

                    // Writes a console line when the token is cancelled.
                    token.Register(() => Console.WriteLine(@"Abbruch des Tasks"));
                    isPolling = true;
                    Task polling = new Task(() =>
                    {
                        try
                        {
                            while (isPolling && !token.IsCancellationRequested)
                            {
                                String response = null;
                                //Timeout nach dem Query muss mit einem Offset von größer als 5s der Timeout im
                                //Request stehen, in diesem Fall = 60 
                                string statusUrl = $"http://{IPAddress}:{Port}/Status?timeout=60&etag={etag}";
                                response = HttpGetRequest(statusUrl, token);
                                // A non-empty body means the device answered; an empty one stands
                                // for any failure or an abort.
                                if (!String.IsNullOrEmpty(response))
                                {
                                    // On the change to connected, the old metadata is cleared
                                    // first, so text such as not connected gives way to the parsed
                                    // values.
                                    if (!IsConnected)
                                    {
                                        ClearMetaData();
                                        IsConnected = true;
                                    }
                                    ReadValues(response);
                                    // One-second pause between successful requests.
                                    Thread.Sleep(1000);
                                }
                                else
                                {
                                    // Failure path: shows not connected, marks the player
                                    // disconnected and waits reconnectInterval. A cancel during
                                    // this sleep is seen only after it ends.
                                    ClearMetaData();
                                    Title = "not connected";
                                    IsConnected = false;
                                    Thread.Sleep(reconnectInterval);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Clearing isPolling lets a later PollQueue call start a new loop.
                            this.isPolling = false;
                            this.isStartListening = true;
                            Title = "Ex: Polling";
                        }
                    }, token);
                    polling.Start();
                }
            } catch (Exception)
            {
                //Statische ArgumentException soll einmalig ignoriert werden, da der Task 
                //irgendwann mal läuft. Diese Error ist beim ersten Aufruf immer vorhanden.
            }
        }

        /// <summary>
        /// Starts one listening pass on a new CancellationTokenSource. The pass marks the player
        /// disconnected, calls PollQueue and clears isStartListening, so the while loop runs once
        /// and the flag does not block a later StartListening call. PollQueue's own isPolling check
        /// then keeps a second polling loop from starting while one runs.
        /// </summary>
        public override void StartListening()
        {
            if (!isStartListening)
            { 
                this.isStartListening = true;
                this.src = new CancellationTokenSource();
                Task listening = new Task(() =>
                {
                    try
                    {
                        while (isStartListening && !src.Token.IsCancellationRequested)
                        {
                            IsConnected = false;
                            PollQueue();
                            //Polling wird einmalig gestartet. Falls das Gerät weg ist, so ist der
                            //Task weg und das Polling stoppt. In diesem Fall wird der Listening
                            //Task einmalig fortgesetzt und dadurch die Verbindung wieder neu
                            //aufgebaut. Ansonsten wird der Task natürlich beendet.
                            this.isStartListening = false;
                        }
                    }
                    catch (Exception)
                    {
                        Artist = "Ex: Listening";
                    }
                }, src.Token);
                listening.Start();
            }
        }

        /// <summary>
        /// Clears both flags so the loops stop at their next check, and cancels the token, which
        /// aborts a pending status request through HttpGetRequest. src is null if StartListening
        /// never ran.
        /// </summary>
        public override void StopListening()
        {
            this.isPolling = false;
            this.isStartListening = false;
            IsConnected = false;
            if (src != null)
            {
                src.Cancel();
            }
        }


        //not used
        public override void SetSource(AudioSource src)
        {
        }

    }
}
