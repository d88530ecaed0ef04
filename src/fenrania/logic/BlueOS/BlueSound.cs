/*
 * Connects a logic node to a BluOsPlayer by turning its parameter, input and output value objects
 * into player commands and device state. The constructor builds the fixed ports and attaches
 * ValueSet handlers. Those handlers rebuild the optional ports whenever SlaveMode, VolumeMode,
 * SkipMode, PlayMode or Count changes, so which inputs exist depends on the current configuration.
 * Startup resets the inputs and creates the player, and once the player reports that it is
 * initialized, the configured slave slots are appended and player events are routed into the
 * outputs. Execute turns each freshly set input into a player call, and absolute volume changes
 * and volume ramps are timed through scheduler tokens that Dispose cancels before detaching the
 * player.
 */
using System;
using System.Collections.Generic;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;
using LogicModule.Nodes.Helpers;
using LORDARIO;
using LORDARIO.BluOS;

namespace fenrania.logic.BlueOS {
    public class BlueSound : LogicNodeBase, IDisposable {

        /// <summary>
        /// Upper bound for Count and the number of numbered slave slots; the slot getters and
        /// setters switch over cases 1 to 16, so any slot number beyond these cases reads as null.
        /// </summary>
        private const int MAXCOUNT = 16;
        /// <summary>
        /// Created in StartPlayer during Startup, so it is null until then; its event handlers are
        /// attached in OnInitialized and removed in StopPlayer.
        /// </summary>
        private BluOsPlayer player;
        private ITypeService typeService;
        /// <summary>
        /// Used for the 50 ms debounce, the 3 s volume output update and the 500 ms volume ramp
        /// steps; each pending call is tracked by one of the token fields below so it can be
        /// removed.
        /// </summary>
        private ISchedulerService _schedulerService;

        /// <summary>
        /// Delegates to the main constructor, resolving the scheduler from the same context.
        /// </summary>
        public BlueSound(LogicModule.ObjectModel.INodeContext context)
            : this(context, context.GetService<ISchedulerService>()) {
        }

        /// <summary>
        /// Pending UpdateVolumeOutput call scheduled by VolumeChange; StopVolumeUpOrDown also
        /// removes it, so starting or stopping a ramp cancels the pending output update.
        /// </summary>
        private SchedulerToken volumeSchedulerToken = null;
        /// <summary>
        /// Pending VolumeChange call; a new VolumeAbsolut input replaces it, so only the last value
        /// in a burst reaches the player.
        /// </summary>
        private SchedulerToken volumeDelayToken = null;
        /// <summary>
        /// Next StartVolumeUp or StartVolumeDown step; only one step is pending at a time, because
        /// every step first calls StopVolumeUpOrDown.
        /// </summary>
        private SchedulerToken volumeUpDownToken = null;
        /// <summary>
        /// Number of volume writes issued by VolumeChange whose device reports have not yet come
        /// back. OnVolumeChanged decrements it and only copies the reported volume once it is at
        /// zero, so with two writes pending, the first report only lowers it to 1 and the second
        /// one updates the outputs.
        /// </summary>
        private int volumeChangeCount = 0;

        /// <summary>
        /// Instanziiert ein Objekt des Typs BlueSound.
        /// </summary>
        /// <param name="context">Knotenkontext</param>
        /// <param name="schedulerService">Scheduler-Service</param>
        /// <exception cref="System.ArgumentNullException">context</exception>
        /// <exception cref="System.ArgumentNullException">schedulerService</exception>
        public BlueSound(LogicModule.ObjectModel.INodeContext context, LogicModule.ObjectModel.ISchedulerService schedulerService)
            : base(context) {
            context.ThrowIfNull("context");
            schedulerService.ThrowIfNull("schedulerService");
            // Kept in a field because the Update methods create new ports with it long after
            // construction.
            typeService = context.GetService<ITypeService>();
            _schedulerService = schedulerService;

            IPAddress = typeService.CreateString("STRING", "IPAddress");
            Port = typeService.CreateInt("INTEGER", "Port");
            // Same default port that UpdateSlaves gives to each newly created slave slot.
            Port.Value = 11000;

            SlaveMode = typeService.CreateBool("BOOL", "SlaveMode");
            // The handler is attached before the initial assignment, so that assignment can build
            // the mode-dependent ports. The comparison keeps a write of the same value from
            // recreating every port and losing its contents.
            SlaveMode.ValueSet += (sender, args) => { if (args.NewValue != args.OldValue) { UpdateSlaveMode(); } };
            SlaveMode.Value = false;

            // The current mode string is passed as the default and is compared by equality in
            // UpdateVolumeMode, so these must be the same static strings.
            VolumeMode = typeService.CreateEnum("VOLUMEMODE", "VolumeMode", VolumeModes, VOL_MODE_1);
            // There is no change check here, so every set of VolumeMode replaces the volume inputs
            // with new, empty objects.
            VolumeMode.ValueSet += (sender, e) => { UpdateVolumeMode(); };
            VolumeMode.Value = VOL_MODE_1;

            // The 0 to 100 range matches the clamping in StartVolumeUp and StartVolumeDown and the
            // truncation to int in VolumeChange.
            VolumeAbsolut = typeService.CreateDouble("FLOAT", "VolumeAbsolut");
            VolumeAbsolut.MinValue = 0.0;
            VolumeAbsolut.MaxValue = 100.00;

            Artist = typeService.CreateString("STRING", "Artist");
            Title = typeService.CreateString("STRING", "Title");
            Album = typeService.CreateString("STRING", "Album");
            CoverArtUrl = typeService.CreateString("STRING", "CoverArtUrl");

            Connected = typeService.CreateBool("BOOL", "Connected");
            Volume = typeService.CreateDouble("FLOAT", "Volume");
            IsMuted = typeService.CreateBool("BOOL", "IsMuted");
            IsPlaying = typeService.CreateBool("BOOL", "IsPlaying");
            IsPaused = typeService.CreateBool("BOOL", "IsPaused");
            IsStopped = typeService.CreateBool("BOOL", "IsStopped");
            ShuffleState = typeService.CreateBool("BOOL", "ShuffleState");
            // Receives 0, 1 or 2 from OnRepeatStateChanged.
            RepeatState = typeService.CreateAny("ANY", "RepeatState");
            PresetState = typeService.CreateInt("INTEGER", "PresetState");
            IsGrouped = typeService.CreateBool("BOOL", "IsGrouped");

            // Status text: "initialized" after player setup, the full exception text if
            // StartPlayer fails, and "No Slave n" or empty after a single Group or UnGroup
            // request.
            Info = typeService.CreateString("STRING", "Info");
        }

        /// <summary>
        /// Builds or removes every control port that exists only on a master. When SlaveMode is
        /// true, each is set to null; when it is false, each gets a new object with its default
        /// value, so earlier values are lost on every switch. The dependent Update methods run at
        /// the end, so the Skip, Play and Group ports follow the new state.
        /// </summary>
        private void UpdateSlaveMode() {
            SkipMode = SlaveMode.Value ? null : typeService.CreateEnum("SKIPMODE", "SkipMode", SkipModes, SKIP_MODE_1);
            if (SkipMode != null) {
                // The handler is attached before the default is set, so the assignment can build
                // the Skip input; UpdateSkipMode is also called explicitly below, in case the set
                // does not fire the handler.
                SkipMode.ValueSet += (sender, e) => { UpdateSkipMode(); };
                SkipMode.Value = SKIP_MODE_1;
            }

            PlayMode = SlaveMode.Value ? null : typeService.CreateEnum("PLAYMODE", "PlayMode", PlayModes, PLAY_MODE_1);
            if (PlayMode != null) {
                PlayMode.ValueSet += (sender, e) => UpdatePlayMode();
                PlayMode.Value = PLAY_MODE_1;
            }

            Mute = SlaveMode.Value ? null : typeService.CreateBool("BOOL", "Mute");
            Stop = SlaveMode.Value ? null : typeService.CreateBool("BOOL", "Stop");
            ShuffleMode = SlaveMode.Value ? null : typeService.CreateBool("BOOL", "ShuffleMode");
            RepeatMode = SlaveMode.Value ? null : typeService.CreateAny("ANY", "RepeatMode");

            Preset = SlaveMode.Value ? null : typeService.CreateInt("INTEGER", "Preset");
            PresetSkip = SlaveMode.Value ? null : typeService.CreateBool("BOOL", "PresetSkip");

            // The old Count is set to 0 before it is replaced. While this object is still the
            // Count property, its handler can run UpdateSlaves, which clears every slot and the
            // Group and UnGroup inputs.
            if (Count != null) {
                Count.Value = 0;
            }
            Count = SlaveMode.Value ? null : typeService.CreateInt("INTEGER", "Count", 1);
            if (Count != null) {
                Count.MinValue = 0;
                Count.MaxValue = MAXCOUNT;
                // Only a real change rebuilds the slots, so setting the same Count again keeps the
                // slave addresses already entered.
                Count.ValueSet += (sender, args) => { if (args.NewValue != args.OldValue) { UpdateSlaves(); } };
                Count.Value = 0;
            } else {
                // Without a Count port, UpdateSlaves returns at once, so in slave mode the slots
                // are cleared directly here.
                for (int i = 1; i <= MAXCOUNT; i++) {
                    CreateSlavePortObject(i, false);
                    CreateSlaveIPAddressObject(i, false);
                }
            }

            UpdateSlaves();
            UpdateSkipMode();
            UpdatePlayMode();
        }

        /// <summary>
        /// Keeps the slots 1 to Count present and clears the rest. Slots that already exist keep
        /// their values, and missing ones are created with an empty address and port 11000. For
        /// example, going from Count 3 to 2 clears slot 3 but leaves 1 and 2 alone, and going back
        /// to 3 recreates slot 3 empty. Group and UnGroup exist only while Count is above 0.
        /// </summary>
        private void UpdateSlaves() {
            if (Count == null) return;

            if (Count.Value > 0) {
                Group = typeService.CreateInt("INTEGER", "Group");
                UnGroup = typeService.CreateInt("INTEGER", "UnGroup");
            } else {
                Group = null;
                UnGroup = null;
            }

            // Loops up to Count.MaxValue, which was set to MAXCOUNT, so every slot beyond the
            // count is visited and cleared.
            for (int i = 1; i <= Count.MaxValue; i++) {
                if (i <= Count.Value) {
                    if (GetSlaveIPAddress(i) == null) {
                        CreateSlaveIPAddressObject(i, true);
                        // An empty address is what CheckSlave treats as an unconfigured slot.
                        GetSlaveIPAddress(i).Value = "";
                    }
                    if (GetSlavePort(i) == null) {
                        CreateSlavePortObject(i, true);
                        GetSlavePort(i).Value = 11000;
                    }
                } else {
                    CreateSlavePortObject(i, false);
                    CreateSlaveIPAddressObject(i, false);
                }
            }
        }

        /// <summary>
        /// Maps a slot number to its address property; numbers outside 1 to 16 fall through to
        /// null.
        /// </summary>
        private StringValueObject GetSlaveIPAddress(int no) {
            switch (no) {
                case 1:
                    return SlaveIPAddress_1;
                case 2:
                    return SlaveIPAddress_2;
                case 3:
                    return SlaveIPAddress_3;
                case 4:
                    return SlaveIPAddress_4;
                case 5:
                    return SlaveIPAddress_5;
                case 6:
                    return SlaveIPAddress_6;
                case 7:
                    return SlaveIPAddress_7;
                case 8:
                    return SlaveIPAddress_8;
                case 9:
                    return SlaveIPAddress_9;
                case 10:
                    return SlaveIPAddress_10;
                case 11:
                    return SlaveIPAddress_11;
                case 12:
                    return SlaveIPAddress_12;
                case 13:
                    return SlaveIPAddress_13;
                case 14:
                    return SlaveIPAddress_14;
                case 15:
                    return SlaveIPAddress_15;
                case 16:
                    return SlaveIPAddress_16;
            }
            return null;
        }

        /// <summary>
        /// With create false, null is written, which removes the slot's port. With create true, a
        /// new object replaces whatever was there; UpdateSlaves only does this when the slot is
        /// null, so entered values survive.
        /// </summary>
        private void CreateSlaveIPAddressObject(int no, bool create) {
            StringValueObject val = null;
            if (create) {
                val = typeService.CreateString("STRING", "Slave-IPAdress " + no.ToString());
            }
            switch (no) {
                case 1:
                    SlaveIPAddress_1 = val;
                    break;
                case 2:
                    SlaveIPAddress_2 = val;
                    break;
                case 3:
                    SlaveIPAddress_3 = val;
                    break;
                case 4:
                    SlaveIPAddress_4 = val;
                    break;
                case 5:
                    SlaveIPAddress_5 = val;
                    break;
                case 6:
                    SlaveIPAddress_6 = val;
                    break;
                case 7:
                    SlaveIPAddress_7 = val;
                    break;
                case 8:
                    SlaveIPAddress_8 = val;
                    break;
                case 9:
                    SlaveIPAddress_9 = val;
                    break;
                case 10:
                    SlaveIPAddress_10 = val;
                    break;
                case 11:
                    SlaveIPAddress_11 = val;
                    break;
                case 12:
                    SlaveIPAddress_12 = val;
                    break;
                case 13:
                    SlaveIPAddress_13 = val;
                    break;
                case 14:
                    SlaveIPAddress_14 = val;
                    break;
                case 15:
                    SlaveIPAddress_15 = val;
                    break;
                case 16:
                    SlaveIPAddress_16 = val;
                    break;
            }
        }


        /// <summary>
        /// Port counterpart of GetSlaveIPAddress, with the same 1 to 16 mapping and null otherwise.
        /// </summary>
        private IntValueObject GetSlavePort(int no) {
            switch (no) {
                case 1:
                    return SlavePort_1;
                case 2:
                    return SlavePort_2;
                case 3:
                    return SlavePort_3;
                case 4:
                    return SlavePort_4;
                case 5:
                    return SlavePort_5;
                case 6:
                    return SlavePort_6;
                case 7:
                    return SlavePort_7;
                case 8:
                    return SlavePort_8;
                case 9:
                    return SlavePort_9;
                case 10:
                    return SlavePort_10;
                case 11:
                    return SlavePort_11;
                case 12:
                    return SlavePort_12;
                case 13:
                    return SlavePort_13;
                case 14:
                    return SlavePort_14;
                case 15:
                    return SlavePort_15;
                case 16:
                    return SlavePort_16;
            }
            return null;
        }

        /// <summary>
        /// Port counterpart of CreateSlaveIPAddressObject; passing false clears the slot, and
        /// passing true creates a new, empty port object.
        /// </summary>
        private void CreateSlavePortObject(int no, bool create) {
            IntValueObject val = null;
            if (create) {
                val = typeService.CreateInt("INTEGER", "Slave-Port " + no.ToString());
            }
            switch (no) {
                case 1:
                    SlavePort_1 = val;
                    break;
                case 2:
                    SlavePort_2 = val;
                    break;
                case 3:
                    SlavePort_3 = val;
                    break;
                case 4:
                    SlavePort_4 = val;
                    break;
                case 5:
                    SlavePort_5 = val;
                    break;
                case 6:
                    SlavePort_6 = val;
                    break;
                case 7:
                    SlavePort_7 = val;
                    break;
                case 8:
                    SlavePort_8 = val;
                    break;
                case 9:
                    SlavePort_9 = val;
                    break;
                case 10:
                    SlavePort_10 = val;
                    break;
                case 11:
                    SlavePort_11 = val;
                    break;
                case 12:
                    SlavePort_12 = val;
                    break;
                case 13:
                    SlavePort_13 = val;
                    break;
                case 14:
                    SlavePort_14 = val;
                    break;
                case 15:
                    SlavePort_15 = val;
                    break;
                case 16:
                    SlavePort_16 = val;
                    break;
            }
        }

        /// <summary>
        /// Chooses the volume inputs for the mode. Mode 1 has a single VolumeUpDown step input,
        /// mode 2 has separate VolumeUp and VolumeDown ramp inputs, and mode 3 has VolumeUpDown
        /// plus VolumeDimm and TelegramRepetition. VolumeDimm and TelegramRepetition are always
        /// created together, which Execute relies on when it reads TelegramRepetition for a dimming
        /// telegram. A value that matches no mode leaves the ports as they are.
        /// </summary>
        private void UpdateVolumeMode() {

            if (VolumeMode.HasValue) {

                if (VolumeMode.Value == VOL_MODE_1) {
                    VolumeUpDown = typeService.CreateBool("BOOL", "VolumeUpDown");
                    VolumeUp = null;
                    VolumeDown = null;
                    VolumeDimm = null;
                    TelegramRepetition = null;
                }

                if (VolumeMode.Value == VOL_MODE_2) {
                    VolumeUpDown = null;
                    VolumeUp = typeService.CreateBool("BOOL", "VolumeUp");
                    VolumeDown = typeService.CreateBool("BOOL", "VolumeDown");
                    VolumeDimm = null;
                    TelegramRepetition = null;
                }

                if (VolumeMode.Value == VOL_MODE_3) {
                    VolumeUpDown = typeService.CreateBool("BOOL", "VolumeUpDown");
                    VolumeUp = null;
                    VolumeDown = null;
                    VolumeDimm = typeService.CreateDouble("FLOAT", "VolumeDimm");
                    TelegramRepetition = typeService.CreateBool("BOOL", "TelegramRepetition");
                }
            }
        }

        /// <summary>
        /// With no SkipMode (slave mode), all three skip inputs are removed. SKIP_MODE_1 keeps only
        /// Skip, and SKIP_MODE_2 keeps Previous and Next. Without a value, nothing changes.
        /// </summary>
        private void UpdateSkipMode() {

            if (SkipMode == null) {
                Previous = null;
                Next = null;
                Skip = null;
            } else {

                if (SkipMode.HasValue) {

                    if (SkipMode.Value == SKIP_MODE_1) {
                        Previous = null;
                        Next = null;
                        Skip = typeService.CreateBool("BOOL", "Skip");
                    }

                    if (SkipMode.Value == SKIP_MODE_2) {
                        Previous = typeService.CreateBool("BOOL", "Previous");
                        Next = typeService.CreateBool("BOOL", "Next");
                        Skip = null;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for play control: PLAY_MODE_1 has a single PlayPause input, and PLAY_MODE_2
        /// has separate Play and Pause inputs. Unlike the skip mode, this one is decided on Value
        /// without a HasValue check.
        /// </summary>
        private void UpdatePlayMode() {

            if (PlayMode == null) {
                Play = null;
                Pause = null;
                PlayPause = null;
            } else {
                if (PlayMode.Value == PLAY_MODE_1) {
                    Play = null;
                    Pause = null;
                    PlayPause = typeService.CreateBool("BOOL", "PlayPause");
                }

                if (PlayMode.Value == PLAY_MODE_2) {
                    Pause = typeService.CreateBool("BOOL", "Pause");
                    Play = typeService.CreateBool("BOOL", "Play");
                    PlayPause = null;
                }

            }
        }



        [Parameter(IsDefaultShown = false)]
        public StringValueObject IPAddress { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject Port { get; set; }

        [Parameter(IsDefaultShown = false)]
        public BoolValueObject SlaveMode { get; set; }


        /// <summary>
        /// Created and removed by UpdateSlaveMode; its ValueSet handler drives UpdateSlaves.
        /// </summary>
        [Parameter(IsDefaultShown = false)]
        public IntValueObject Count { set; get; }

        [Parameter]
        public List<StringValueObject> Slaves { set; get; }


        /// <summary>
        /// The numbered address and port pairs are read and written only through the switch helpers
        /// above, so a new slot needs a property pair and a case in all four helpers.
        /// </summary>
        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_1 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_1 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_2 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_2 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_3 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_3 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_4 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_4 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_5 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_5 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_6 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_6 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_7 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_7 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_8 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_8 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_9 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_9 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_10 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_10 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_11 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_11 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_12 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_12 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_13 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_13 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_14 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_14 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_15 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_15 { get; set; }


        [Parameter(IsDefaultShown = false)]
        public StringValueObject SlaveIPAddress_16 { get; set; }

        [Parameter(IsDefaultShown = false)]
        public IntValueObject SlavePort_16 { get; set; }



        /// <summary>
        /// Only the constructor assigns this; the other mode parameters and their dependent inputs
        /// are replaced at run time.
        /// </summary>
        [Parameter]
        public EnumValueObject VolumeMode { get; private set; }

        [Parameter]
        public BoolValueObject TelegramRepetition { get; private set; }

        [Parameter]
        public EnumValueObject SkipMode { get; private set; }

        [Parameter]
        public EnumValueObject PlayMode { get; private set; }

        /// <summary>
        /// Acts both as the input for absolute volume and as an echo of the device volume written
        /// by OnVolumeChanged.
        /// </summary>
        [Input]
        public DoubleValueObject VolumeAbsolut { get; private set; }

        /// <summary>
        /// In Execute, true sends one step of 2 up and false sends one step of 2 down.
        /// </summary>
        [Input]
        public BoolValueObject VolumeUpDown { get; set; }

        [Input]
        public BoolValueObject VolumeUp { get; set; }

        [Input]
        public BoolValueObject VolumeDown { get; set; }

        /// <summary>
        /// Signed dimming value: its magnitude picks the step level and its sign picks the
        /// direction, as decoded in Execute.
        /// </summary>
        [Input]
        public DoubleValueObject VolumeDimm { get; set; }

        [Input]
        public BoolValueObject Mute { get; set; }

        [Input]
        public BoolValueObject Pause { get; set; }

        [Input]
        public BoolValueObject Play { get; set; }

        [Input]
        public BoolValueObject PlayPause { get; set; }


        [Input]
        public BoolValueObject Stop { get; set; }


        [Input]
        public BoolValueObject Previous { get; set; }

        [Input]
        public BoolValueObject Next { get; set; }

        [Input]
        public BoolValueObject Skip { get; set; }



        [Input]
        public BoolValueObject ShuffleMode { get; set; }

        /// <summary>
        /// Accepts 0, 1, 2 or a boolean, compared as lowercase text in Execute.
        /// </summary>
        [Input]
        public AnyValueObject RepeatMode { get; set; }

        [Input]
        public IntValueObject Preset { get; set; }

        [Input]
        public BoolValueObject PresetSkip { get; set; }

        /// <summary>
        /// 0 groups every configured slot, and any other value groups that single slave number.
        /// </summary>
        [Input]
        public IntValueObject Group { get; set; }

        [Input]
        public IntValueObject UnGroup { get; set; }



        [Output]
        public StringValueObject Artist { get; set; }

        [Output]
        public StringValueObject Title { get; set; }

        [Output]
        public StringValueObject Album { get; set; }

        [Output]
        public StringValueObject CoverArtUrl { get; set; }

        [Output]
        public BoolValueObject Connected { get; set; }

        [Output]
        public DoubleValueObject Volume { get; set; }

        [Output]
        public BoolValueObject IsMuted { get; set; }

        [Output]
        public BoolValueObject IsPlaying { get; set; }

        [Output]
        public BoolValueObject IsPaused { get; set; }

        [Output]
        public BoolValueObject IsStopped { get; set; }

        [Output]
        public BoolValueObject PlayPauseState { get; set; }

        [Output]
        public BoolValueObject ShuffleState { get; set; }

        [Output]
        public AnyValueObject RepeatState { get; set; }

        [Output]
        public IntValueObject PresetState { get; set; }

        [Output]
        public BoolValueObject CanPlay { get; set; }

        [Output]
        public BoolValueObject CanPause { get; set; }

        [Output]
        public BoolValueObject CanStop { get; set; }

        [Output]
        public BoolValueObject CanNext { get; set; }

        [Output]
        public BoolValueObject CanPrevious { get; set; }

        [Output]
        public BoolValueObject CanShuffle { get; set; }

        [Output]
        public BoolValueObject CanRepeat { get; set; }

        [Output]
        public BoolValueObject IsGrouped { get; set; }

        [Output]
        public StringValueObject Info { get; set; }



        #region Evt-EventBehandler

        /// <summary>
        /// Runs when the player reports a volume. Clearing WasSet after the echo into VolumeAbsolut
        /// keeps the next Execute from treating the device value as a new request and scheduling
        /// another VolumeChange.
        /// </summary>
        private void OnVolumeChanged(object sender, int volume) {
            if (volumeChangeCount > 0) {
                volumeChangeCount--;
            }
            if (volumeChangeCount <= 0) {


                Volume.Value = volume;
                VolumeAbsolut.Value = volume;
                VolumeAbsolut.WasSet = false;
            }
        }

        private void OnConnectedChanged(object sender, bool connected) {
            Connected.Value = connected;
        }

        private void OnMuteChanged(object sender, bool mute) {
            IsMuted.Value = mute;
        }

        private void OnPlayingStateChanged(object sender, bool playing) {
            IsPlaying.Value = playing;
        }

        private void OnPausedStateChanged(object sender, bool paused) {
            IsPaused.Value = paused;
        }

        private void OnStoppedStateChanged(object sender, bool stopped) {
            IsStopped.Value = stopped;
        }

        private void OnShuffleChanged(object sender, bool value) {
            ShuffleState.Value = value;
        }

        /// <summary>
        /// Maps REPEAT_OFF to 0, REPEAT_ALL to 1 and REPEAT_ONE to 2; any other state leaves the
        /// output unchanged.
        /// </summary>
        private void OnRepeatStateChanged(object sender, LORDARIO.RepeatState value) {
            switch (value) {
                case LORDARIO.RepeatState.REPEAT_OFF:
                    RepeatState.Value = 0;
                    break;
                case LORDARIO.RepeatState.REPEAT_ALL:
                    RepeatState.Value = 1;
                    break;
                case LORDARIO.RepeatState.REPEAT_ONE:
                    RepeatState.Value = 2;
                    break;
            }
        }

        private void OnPresetChanged(object sender, int value) {
            PresetState.Value = value;
        }

        /// <summary>
        /// IsGrouped is checked for null here, unlike the other outputs.
        /// </summary>
        private void OnGroupStateChanged(object sender, bool value) {
            if (IsGrouped != null) {
                IsGrouped.Value = value;
            }
        }


        private void OnArtistChanged(object sender, string artist) {
            Artist.Value = artist;
        }

        private void OnTitleChanged(object sender, string title) {
            Title.Value = title;
        }

        private void OnAlbumChanged(object sender, string album) {
            Album.Value = album;
        }

        private void OnCoverArtUrlChanged(object sender, string coverArtUrl) {
            CoverArtUrl.Value = coverArtUrl;
        }
        #endregion

        /// <summary>
        /// Returns true only when no is strictly below Count.Value and the slot has a non-empty
        /// address; with Count 3, only slots 1 and 2 can pass. A slot number with no port makes
        /// GetSlaveIPAddress return null, which is dereferenced here.
        /// </summary>
        private bool CheckSlave(int no) {
            if (Count.Value <= no) {
                return false;
            }
            if (string.IsNullOrEmpty(GetSlaveIPAddress(no).Value)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Führt den Knoten aus, wenn dessen Inputs verändert wurden.
        /// </summary>
        public override void Execute() {

            // Each block acts only on inputs that have a value and were set since the last reset;
            // a port removed by a mode change is null and is skipped by CheckInput.
            if (CheckInput(VolumeUpDown)) {
                if (VolumeUpDown.Value == true) {
                    player.VolumeUp(2);
                } else {
                    player.VolumeDown(2);
                }
            }

            // True starts the continuous ramp and false stops it; VolumeDown below mirrors this.
            if (CheckInput(VolumeUp)) {
                if (VolumeUp.Value == true) {
                    StartVolumeUp();
                } else {
                    StopVolumeUpOrDown();
                }
            }

            if (CheckInput(VolumeDown)) {
                if (VolumeDown.Value == true) {
                    StartVolumeDown();
                } else {
                    StopVolumeUpOrDown();
                }
            }

            // Dimming telegram: the integer part of the magnitude selects a level, with 1, 3, 6,
            // 12, 25, 50 and 100 giving levels 1 to 7. Any other magnitude, 0 included, gives
            // level 0 and stops a running ramp. For example, -25 gives level 5 going down.
            int level = 0;
            if (CheckInput(VolumeDimm)) {
                switch ((int)Math.Abs(VolumeDimm.Value)) {
                    case 1:
                        level = 1;
                        break;
                    case 3:
                        level = 2;
                        break;
                    case 6:
                        level = 3;
                        break;
                    case 12:
                        level = 4;
                        break;
                    case 25:
                        level = 5;
                        break;
                    case 50:
                        level = 6;
                        break;
                    case 100:
                        level = 7;
                        break;
                    default:
                        level = 0;
                        break;
                }

                if (level == 0) {
                    StopVolumeUpOrDown();
                } else {
                    if (VolumeDimm.Value > 0) {
                        // With TelegramRepetition, each telegram moves the volume once by the
                        // level; without it, a continuous 5-per-step ramp starts and the level is
                        // not used.
                        if (TelegramRepetition.Value == true) {
                            player.VolumeUp(level);
                        } else {
                            StartVolumeUp();
                        }
                    } else {
                        if (TelegramRepetition.Value == true) {
                            player.VolumeDown(level);
                        } else {
                            StartVolumeDown();
                        }

                    }
                }
            }

            //Mute
            if (CheckInput(Mute)) {
                player.Mute = Mute.Value;
            }

            //Previous
            if (CheckInput(Previous)) {
                if (Previous.Value == true) {
                    player.Previous();
                }
            }

            //Next
            if (CheckInput(Next)) {
                if (Next.Value == true) {
                    player.Next();
                }
            }

            //Skip
            if (CheckInput(Skip)) {
                // One input covers both directions: true skips forward and false skips back.
                if (Skip.Value == true) {
                    player.Next();
                } else {
                    player.Previous();
                }
            }

            //Pause
            if (CheckInput(Pause)) {
                if (Pause.Value == true) {
                    player.Pause();
                }
            }

            //Play
            if (CheckInput(Play)) {
                if (Play.Value == true) {
                    player.Play();
                }
            }

            //Play/Pause
            if (CheckInput(PlayPause)) {
                // True plays and false pauses, so each edge of this input sends a command.
                if (PlayPause.Value == true) {
                    player.Play();
                } else {
                    player.Pause();
                }
            }

            //Stop
            if (CheckInput(Stop)) {
                if (Stop.Value == true) {
                    player.Stop();
                }
            }

            //Shuffle
            if (CheckInput(ShuffleMode)) {
                player.Shuffle = ShuffleMode.Value;
            }

            //RepeatMode
            if (CheckInput(RepeatMode)) {
                // A boolean input becomes "true" or "false" after ToString and ToLower, so true
                // selects REPEAT_ALL and false selects REPEAT_OFF. The number 1 selects REPEAT_ONE
                // and 2 selects REPEAT_ALL, and any other text is ignored.
                switch (RepeatMode.Value.ToString().ToLower()) {
                    case "0":
                        player.Repeat = LORDARIO.RepeatState.REPEAT_OFF;
                        break;
                    case "1":
                        player.Repeat = LORDARIO.RepeatState.REPEAT_ONE;
                        break;
                    case "2":
                        player.Repeat = LORDARIO.RepeatState.REPEAT_ALL;
                        break;
                    case "false":
                        player.Repeat = LORDARIO.RepeatState.REPEAT_OFF;
                        break;
                    case "true":
                        player.Repeat = LORDARIO.RepeatState.REPEAT_ALL;
                        break;
                }
            }



            // Ignored when it already equals the Volume output. Otherwise a pending change is
            // replaced, so a burst of values becomes one VolumeChange with the last value; values
            // set at 0, 20 and 40 ms lead to a single call about 50 ms after the last one.
            if (CheckInput(VolumeAbsolut)) {
                if (VolumeAbsolut.Value != Volume.Value) {
                    if (volumeDelayToken != null) {
                        _schedulerService.Remove(volumeDelayToken);
                    }
                    volumeDelayToken = _schedulerService.InvokeIn(TimeSpan.FromMilliseconds(50), VolumeChange);
                }
            }

            if (CheckInput(Preset)) {
                player.Preset(Preset.Value);
            }

            if (CheckInput(PresetSkip)) {
                player.PresetSkip(PresetSkip.Value);
            }

            // 0 groups every slot from 1 to Count and ignores the results; a single slave's result
            // sets Info, which is cleared on success.
            if (CheckInput(Group)) {
                if (Group.Value == 0) {
                    for (int i = 1; i <= Count.Value; i++) {
                        player.Group(i);
                    }
                } else {
                    Info.Value = player.Group(Group.Value) ? "" : string.Format("No Slave {0}", Group.Value);
                }
            }

            // Same rule as Group, for removing slaves from the group.
            if (CheckInput(UnGroup)) {
                if (UnGroup.Value == 0) {
                    for (int i = 1; i <= Count.Value; i++) {
                        player.UnGroup(i);
                    }
                } else {
                    Info.Value = player.UnGroup(UnGroup.Value) ? "" : string.Format("No Slave {0}", UnGroup.Value);
                }
            }



        }


        /// <summary>
        /// Runs 50 ms after the last absolute volume input. It counts one more pending device
        /// report, restarts the 3 s timer that forces the Volume output to the requested value, and
        /// sends the value truncated to int, so 37.9 becomes 37.
        /// </summary>
        private void VolumeChange() {
            if (volumeDelayToken != null) {
                _schedulerService.Remove(volumeDelayToken);
                volumeDelayToken = null;
            }
            volumeChangeCount++;
            if (volumeSchedulerToken != null) {
                _schedulerService.Remove(volumeSchedulerToken);
            }
            volumeSchedulerToken = _schedulerService.InvokeIn(TimeSpan.FromSeconds(3), UpdateVolumeOutput);
            player.Volume = (int)VolumeAbsolut.Value;
            volumeDelayToken = null;
        }

        /// <summary>
        /// Sets the Volume output to the requested value 3 s after the last absolute change, even
        /// if the device has not reported it back by then.
        /// </summary>
        private void UpdateVolumeOutput() {
            if (volumeSchedulerToken != null) {
                _schedulerService.Remove(volumeSchedulerToken);
                volumeSchedulerToken = null;
            }
            Volume.Value = VolumeAbsolut.Value;
        }


        /// <summary>
        /// Each step first cancels any pending step, then adds 5 to the last reported Volume, caps
        /// it at 100 and reschedules itself in 500 ms until 100 is reached. Because each step reads
        /// Volume again, the ramp only advances as the device reports new values; from 97, it sends
        /// 100 and stops.
        /// </summary>
        private void StartVolumeUp() {
            StopVolumeUpOrDown();
            int newVolume = (int)Volume.Value + 5;
            if (newVolume > 100) {
                newVolume = 100;
            }
            player.Volume = newVolume;
            if (newVolume < 100) {
                volumeUpDownToken = _schedulerService.InvokeIn(TimeSpan.FromMilliseconds(500), StartVolumeUp);
            }
        }

        /// <summary>
        /// Mirror of StartVolumeUp: it subtracts 5 per 500 ms step, floored at 0, and stops
        /// rescheduling once 0 is sent.
        /// </summary>
        private void StartVolumeDown() {
            StopVolumeUpOrDown();
            int newVolume = (int)Volume.Value - 5;
            if (newVolume < 0) {
                newVolume = 0;
            }
            player.Volume = newVolume;
            if (newVolume > 0) {
                volumeUpDownToken = _schedulerService.InvokeIn(TimeSpan.FromMilliseconds(500), StartVolumeDown);
            }
        }

        /// <summary>
        /// Removes both the pending ramp step and the pending 3 s output update, and clears their
        /// tokens so later calls see nothing to cancel.
        /// </summary>
        private void StopVolumeUpOrDown() {
            if (volumeSchedulerToken != null) {
                _schedulerService.Remove(volumeSchedulerToken);
                volumeSchedulerToken = null;
            }
            if (volumeUpDownToken != null) {
                _schedulerService.Remove(volumeUpDownToken);
                volumeUpDownToken = null;
            }
        }




        #region helperMethods



        #region CheckInput

        /// <summary>
        /// Each overload returns false for a null port, so inputs that the current modes have
        /// removed never fire.
        /// </summary>
        private bool CheckInput(AnyValueObject obj) {
            if (obj != null) {
                return obj.HasValue && obj.WasSet;
            }
            return false;
        }

        private bool CheckInput(BoolValueObject obj) {
            if (obj != null) {
                return obj.HasValue && obj.WasSet;
            }
            return false;
        }

        private bool CheckInput(ByteValueObject obj) {
            if (obj != null) {
                return obj.HasValue && obj.WasSet;
            }

            return false;
        }

        private bool CheckInput(IntValueObject obj) {
            if (obj != null) {
                return obj.HasValue && obj.WasSet;
            }

            return false;
        }

        private bool CheckInput(DoubleValueObject obj) {
            if (obj != null) {
                return obj.HasValue && obj.WasSet;
            }

            return false;
        }
        #endregion

        #region InitInput

        /// <summary>
        /// Writes a start value and then clears WasSet, so the value is present without counting as
        /// a new input in Execute.
        /// </summary>
        private void InitInput(AnyValueObject obj, object value) {
            if (obj != null) {
                obj.Value = value;
                obj.WasSet = false;
            }
        }

        private void InitInput(BoolValueObject obj, bool value) {
            if (obj != null) {
                obj.Value = value;
                obj.WasSet = false;
            }
        }

        private void InitInput(IntValueObject obj, int value) {
            if (obj != null) {
                obj.Value = value;
                obj.WasSet = false;
            }
        }

        private void InitInput(DoubleValueObject obj, double value) {
            if (obj != null) {
                obj.Value = value;
                obj.WasSet = false;
            }
        }

        private void InitInput(StringValueObject obj, string value) {
            if (obj != null) {
                obj.Value = value;
                obj.WasSet = false;
            }
        }

        /// <summary>
        /// Resets every input that currently exists, skipping null ports, so which resets take
        /// effect depends on the modes at Startup. The Connected output is reset the same way.
        /// </summary>
        private void InitInputs() {
            InitInput(Connected, false);
            InitInput(VolumeAbsolut, 0.0);
            InitInput(VolumeUpDown, false);
            InitInput(VolumeUp, false);
            InitInput(VolumeDown, false);
            InitInput(VolumeDimm, 0.0);
            InitInput(Mute, false);
            InitInput(Previous, false);
            InitInput(Next, false);
            InitInput(Skip, false);
            InitInput(PlayPause, false);
            InitInput(Play, false);
            InitInput(Pause, false);
            InitInput(Stop, false);
            InitInput(ShuffleMode, false);
            InitInput(RepeatMode, false);
            InitInput(Preset, 0);
            InitInput(PresetSkip, false);
            InitInput(Group, 0);
            InitInput(UnGroup, 0);
        }


        #endregion


        /// <summary>
        /// Connects with the IPAddress and Port values present at Startup. Any exception goes to
        /// Info as full text instead of propagating, and if the constructor throws, player stays
        /// null.
        /// </summary>
        private void StartPlayer() {
            try {
                player = new BluOsPlayer(IPAddress.Value, Port.Value);
                player.registerInitialized(new NotificationEventHandler(OnInitialized));
                player.StartListening();
            } catch (Exception ex) {
                Info.Value = ex.ToString();
            }
        }

        /// <summary>
        /// player initialized
        /// </summary>
        /// <param name="sender"></param>
        private void OnInitialized(object sender) {
            // Appends each slot 1 to Count with its address and port; UpdateSlaves guarantees that
            // these slots exist while Count is set.
            if (Count != null) {
                for (int i = 1; i <= Count.Value; i++) {
                    player.AppendSlave(GetSlaveIPAddress(i).Value, GetSlavePort(i).Value);
                }
            }

            // The state handlers are attached only after initialization, so the outputs receive
            // device state only once the player is ready.
            player.registerConnectedChanged(new StateChangedEventHandler(OnConnectedChanged));
            player.registerVolumeChanged(new ValueChangedEventHandler(OnVolumeChanged));
            player.registerMuteChanged(new StateChangedEventHandler(OnMuteChanged));
            player.registerArtistChanged(new MetaDataChangedEventHandler(OnArtistChanged));
            player.registerTitleChanged(new MetaDataChangedEventHandler(OnTitleChanged));
            player.registerAlbumChanged(new MetaDataChangedEventHandler(OnAlbumChanged));
            player.registerCoverArtUrlChanged(new MetaDataChangedEventHandler(OnCoverArtUrlChanged));
            player.registerPlayingStateChanged(new StateChangedEventHandler(OnPlayingStateChanged));
            player.registerPausedStateChanged(new StateChangedEventHandler(OnPausedStateChanged));
            player.registerStoppedStateChanged(new StateChangedEventHandler(OnStoppedStateChanged));
            player.registerShuffleChanged(new StateChangedEventHandler(OnShuffleChanged));
            player.registerRepeateStateChanged(new RepeatStateChangedEventHandler(OnRepeatStateChanged));
            player.registerPresetChanged(new ValueChangedEventHandler(OnPresetChanged));
            player.registerGroupedStateChanged(new StateChangedEventHandler(OnGroupStateChanged));
            // Reports success only after all handlers are in place.
            Info.Value = "initialized";
        }

        /// <summary>
        /// Each handler is replaced with null before StopListening, so no player event reaches the
        /// node during shutdown; then the appended slaves are cleared.
        /// </summary>
        private void StopPlayer() {
            if (player != null) {
                player.registerInitialized(null);
                player.registerConnectedChanged(null);
                player.registerVolumeChanged(null);
                player.registerMuteChanged(null);
                player.registerPlayingStateChanged(null);
                player.registerPausedStateChanged(null);
                player.registerStoppedStateChanged(null);
                player.registerArtistChanged(null);
                player.registerTitleChanged(null);
                player.registerAlbumChanged(null);
                player.registerCoverArtUrlChanged(null);
                player.registerPresetChanged(null);
                player.registerShuffleChanged(null);
                player.registerRepeateStateChanged(null);
                player.registerGroupedStateChanged(null);
                player.StopListening();
                player.ClearSlaves();
            }
        }
        #endregion




        /// <summary>
        /// Aktiviert den Knoten.
        /// </summary>
        public override void Startup() {
            // Inputs are reset before the player is started, so neither the first Execute nor
            // early player events act on stale WasSet flags.
            base.Startup();
            InitInputs();
            StartPlayer();
        }

        /// <summary>
        /// Cancels the ramp step, the 3 s output update and a pending debounced volume change
        /// before detaching the player.
        /// </summary>
        public void Dispose() {
            StopVolumeUpOrDown();
            if (volumeDelayToken != null) {
                _schedulerService.Remove(volumeDelayToken);
            }
            StopPlayer();
        }

        /// <summary>
        /// The mode strings serve as the enum values and are compared by equality in the Update
        /// methods, so the same strings must be used when creating a port and when reading it.
        /// </summary>
        public static string VOL_MODE_1 = "1 Input (0 = down, 1 = up)";
        public static string VOL_MODE_2 = "2 Iputs (1 = contiuous down/up, 0 = stopp)";
        public static string VOL_MODE_3 = "4-bit dimming DPT3.x";
        public static string[] VolumeModes = new string[] { VOL_MODE_1, VOL_MODE_2, VOL_MODE_3 };

        public static string SKIP_MODE_1 = "1 Input Skip (0 = previous, 1 = next)";
        public static string SKIP_MODE_2 = "2 Inputs (Previous, Next)";
        public static string[] SkipModes = new string[] { SKIP_MODE_1, SKIP_MODE_2 };

        public static string PLAY_MODE_1 = "1 Input (0 = pause, 1 = play)";
        public static string PLAY_MODE_2 = "2 Inputs (Play, Pause)";
        public static string[] PlayModes = new string[] { PLAY_MODE_1, PLAY_MODE_2 };

    }
}
