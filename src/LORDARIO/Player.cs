/*
 * Holds the state of one audio player and tells listeners about changes through events. Most
 * values come as a pair of properties over one shared field. A public setter such as Volume, Mute,
 * Shuffle or Repeat sends the command through an abstract Send method and raises the event. An
 * internal state setter such as VolumeState or IsMuted, which a subclass's status parsing uses,
 * only stores the value and raises the event. Most setters compare first, so an unchanged value
 * sends and raises nothing. The register methods replace a handler and then call it once with the
 * current value.
 */
namespace LORDARIO
{
    /*
     * Player Base Class
     */
    public abstract class Player
    {
        // Internals
        private bool isConnected = false;
        /// <summary>
        /// int.MinValue means no volume has been received or set yet; VolumeState and
        /// SetVolumeRelative treat it as that marker.
        /// </summary>
        internal int volume = int.MinValue;
        internal int preset = 0;
        /// <summary>
        /// Set once by InitializeEvents, so Initialized fires a single time.
        /// </summary>
        internal bool isInitialized;
        internal bool isPlaying;
        internal bool isPaused;
        internal bool isStopped;
        internal bool isGrouped;
        internal AudioSource source = AudioSource.UNKNOWN;

        // Events
        public event NotificationEventHandler Initialized  = null;
        public event StateChangedEventHandler ConnectedChanged  = null;
        public event StateChangedEventHandler MuteChanged  = null;
        public event StateChangedEventHandler PlayingChanged  = null;
        public event StateChangedEventHandler PausedChanged  = null;
        public event StateChangedEventHandler StoppedChanged  = null;
        public event StateChangedEventHandler ShuffleChanged  = null;
        public event StateChangedEventHandler GroupedStateChanged = null;
        public event RepeatStateChangedEventHandler RepeatChanged  = null;

        public event ValueChangedEventHandler VolumeChanged  = null;
        public event ValueChangedEventHandler PresetChanged = null;

        public event MetaDataChangedEventHandler ArtistChanged  = null;
        public event MetaDataChangedEventHandler TitleChanged  = null;
        public event MetaDataChangedEventHandler AlbumChanged  = null;
        public event MetaDataChangedEventHandler CoverArtUrlChanged  = null;
        public event SourceChangedEventHandler SourceChanged = null;

        /*
         * Abstract Functions to realize
         */
        // Internal Communication
        internal abstract string SendMessage(string uri);
        internal abstract void SendVolume(int value);
        internal abstract void SendMute(bool value);
        internal abstract void SendShuffle(bool shuffle);
        internal abstract void SendRepeat(RepeatState repeatState);

        // Player interactions
        public abstract void StartListening();
        public abstract void StopListening();
        /// <summary>
        /// Default values are taken from the compile-time type: a call through a Player reference
        /// passes 0, while a direct call on BluOsPlayer passes 2.
        /// </summary>
        public abstract void VolumeUp(int stepWidth = 0);
        public abstract void VolumeDown(int stepWidth = 0);
        public abstract void Play();
        public abstract void Stop();
        public abstract void Pause();
        public abstract void Next();
        public abstract void Previous();
        public abstract void PresetSkip(bool skip);
        public abstract void Preset(int index);
        public abstract void SetSource(AudioSource src);

        /*
         * General Configuration
         */
        public string IPAddress { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Raises Initialized only on the first call; BluOsPlayer calls it after every parsed
        /// status.
        /// </summary>
        public void InitializeEvents()
        {
            if (!isInitialized)
            {
                isInitialized = true;
                Initialized?.Invoke(this);
            }
        }

        /// <summary>
        /// Only subclasses set this; ConnectedChanged fires only on a real change.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            internal set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    ConnectedChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Setter for user commands. On a change it calls SetVolume, which clamps to 0..100, sends
        /// the value and raises VolumeChanged with it, and then stores value unclamped. For
        /// example, 150 sends 100 while Volume reads 150. Setting int.MinValue only resets the
        /// stored value and sends nothing.
        /// </summary>
        public int Volume
        {
            get
            {
                return volume;
            }
            set
            {
                if (volume != value)
                {
                    if (value != int.MinValue)
                    {
                        SetVolume(value);
                    }
                    volume = value;
                }
            }
        }

        /// <summary>
        /// Setter for values read from the device. It stores the value without sending anything and
        /// raises VolumeChanged unless the new value is the int.MinValue marker.
        /// </summary>
        public int VolumeState
        {
            get
            {
                return volume;
            }
            set
            {
                if (volume != value)
                {
                    volume = value;
                    if (volume != int.MinValue)
                    {
                        VolumeChanged?.Invoke(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// Raises PresetChanged on a change; no command is sent.
        /// </summary>
        public int PresetState
        {
            get
            {
                return preset;
            }
            set
            {
                if(preset != value)
                {
                    preset = value;
                    PresetChanged?.Invoke(this, value);
                }    
            }
        }

        /// <summary>
        /// On a change it calls the subclass's SetSource and raises no event.
        /// </summary>
        public AudioSource Source
        {
            get
            {
                return source;
            }
            set {
                if(source != value)
                {
                    source = value;
                    SetSource(source);
                }
            }
        }

        /// <summary>
        /// Stores the value and raises SourceChanged every time, even when the value is unchanged,
        /// and sends nothing.
        /// </summary>
        public AudioSource SelectedSource
        {
            get
            {
                return source;
            }
            set
            {
                source = value;
                SourceChanged?.Invoke(this, source);
            }
        }

        /// <summary>
        /// Adds percent to the known volume and clamps the result. 95 plus 10 gives 105, which
        /// becomes 100; 3 minus 10 becomes 0. The clamped value is stored and then sent through
        /// SetVolume.
        /// </summary>
        public void SetVolumeRelative(int percent)
        {
            // No step can be taken from a volume that has not been received yet.
            if (volume == int.MinValue)
            {
                return;
            }
            volume += percent;
            if (volume > 100)
            {
                volume = 100;
            }
            if (volume < 0)
            {
                volume = 0;
            }
            SetVolume(volume);
        }

        /// <summary>
        /// Shared by Mute, which calls SendMute, and IsMuted, which only mirrors device state; both
        /// raise MuteChanged.
        /// </summary>
        bool mute;
        public bool Mute {
            get
            {
                return mute;
            }
            set
            {
                if (mute != value)
                {
                    mute = value;
                    SendMute(value);
                    MuteChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsMuted
        {
            get
            {
                return mute;
            }
            internal set 
            {
                if (mute != value)
                {
                    mute = value;
                    MuteChanged?.Invoke(this, value);
                }
            }
        }


        /// <summary>
        /// Shared by Shuffle, which calls SendShuffle, and ShuffleState, which only mirrors device
        /// state.
        /// </summary>
        bool shuffle;
        public bool Shuffle
        {
            get
            {
                return shuffle;
            }
            set {
                if (shuffle != value)
                {
                    shuffle = value;
                    SendShuffle(value);
                    ShuffleChanged?.Invoke(this, value);
                }
            }
        }
        
        public bool ShuffleState
        {
            get
            {
                return shuffle;
            }
            internal set
            {
                if (shuffle != value)
                {
                    shuffle = value;
                    ShuffleChanged?.Invoke(this, value);
                }
            }
        }


        /// <summary>
        /// Shared by Repeat, which calls SendRepeat, and RepeatState, which only mirrors device
        /// state.
        /// </summary>
        RepeatState repeat;
        public RepeatState Repeat
        {
            get
            {
                return repeat;
            }
            set {
                if (repeat != value)
                {
                    repeat = value;
                    SendRepeat(value);
                    RepeatChanged?.Invoke(this, value);
                }
            }
        }

        public RepeatState RepeatState
        {
            get
            {
                return repeat;
            }
            internal set
            {
                if (repeat != value)
                {
                    repeat = value;
                    RepeatChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// IsPlaying, IsPaused and IsStopped are separate flags, each raising its own event;
        /// BluOsPlayer sets all three from one state value.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
            internal set
            {
                if (isPlaying != value)
                {
                    isPlaying = value;
                    PlayingChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                return isPaused;
            }
            internal set
            {
                if (isPaused != value)
                {
                    isPaused = value;
                    PausedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsStopped
        {
            get
            {
                return isStopped;
            }
            internal set
            {
                if (isStopped != value)
                {
                    isStopped = value;
                    StoppedChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsGrouped
        {
            get
            {
                return isGrouped;
            }
            internal set
            {
                if (isGrouped != value)
                {
                    isGrouped = value;
                    GroupedStateChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// The metadata setters compare strings by value, so the same text arriving again raises
        /// nothing.
        /// </summary>
        string artist;
        public string Artist
        {
            get
            {
                return artist;
            }
            internal set
            {
                if (artist != value)
                {
                    artist = value;
                    ArtistChanged?.Invoke(this, artist);
                }
            }
        }

        string title;
        public string Title
        {
            get
            {
                return title;
            }
            internal set
            {
                if(title != value)
                {
                    title = value;
                    TitleChanged?.Invoke(this, title);
                }
            }
        }

        string album;
        public string Album
        {
            get
            {
                return album;
            }
            internal set
            {
                if(album != value)
                {
                    album = value;
                    AlbumChanged?.Invoke(this, album);
                }
            }
        }

        string coverArtUrl;
        public string CoverArtUrl
        {
            get
            {
                return coverArtUrl;
            }
            internal set
            {
                if(coverArtUrl != value)
                {
                    coverArtUrl = value;
                    CoverArtUrlChanged?.Invoke(this, coverArtUrl);
                }
            }
        }

        /*
         * Event registering
         */
        public void registerInitialized(NotificationEventHandler onInitialized)
        {
            // The assignment replaces every handler added before. Unlike the other register
            // methods, this one does not call the handler right away.
            Initialized = onInitialized;
        }
        /// <summary>
        /// Replaces all ConnectedChanged handlers with this one and calls it at once with the
        /// current state, so a new listener starts in step. The other register methods follow the
        /// same pattern.
        /// </summary>
        public void registerConnectedChanged(StateChangedEventHandler onConnectedChanged)
        {
            ConnectedChanged = onConnectedChanged;
            ConnectedChanged?.Invoke(this, isConnected);
        }
        public void registerVolumeChanged(ValueChangedEventHandler onVolumeChanged)
        {
            // Before any volume is known, this passes int.MinValue to the handler, a value that
            // VolumeState itself never raises.
            VolumeChanged = onVolumeChanged;
            VolumeChanged?.Invoke(this, volume);
        }
        public void registerMuteChanged(StateChangedEventHandler onMuteChanged)
        {
            MuteChanged = onMuteChanged;
            MuteChanged?.Invoke(this, mute);
        }
        public void registerShuffleChanged(StateChangedEventHandler onShuffleChanged)
        {
            ShuffleChanged = onShuffleChanged;
            ShuffleChanged?.Invoke(this, shuffle);
        }
        public void registerRepeateStateChanged(RepeatStateChangedEventHandler onRepeatStateChanged)
        {
            RepeatChanged = onRepeatStateChanged;
            RepeatChanged?.Invoke(this, repeat);
        }
        /// <summary>
        /// Internal, as are the artist, album, title and cover registrations, so code outside the
        /// assembly can only subscribe through the events.
        /// </summary>
        internal void registerPlayingStateChanged(StateChangedEventHandler onPlayingChanged)
        {
            PlayingChanged = onPlayingChanged;
            PlayingChanged?.Invoke(this, isPlaying);
        }
        public void registerPausedStateChanged(StateChangedEventHandler onPausedChanged)
        {
            PausedChanged = onPausedChanged;
            PausedChanged?.Invoke(this, isPaused);
        }

        public void registerStoppedStateChanged(StateChangedEventHandler onStoppedChanged)
        {
            StoppedChanged = onStoppedChanged;
            StoppedChanged?.Invoke(this, isStopped);
        }
        internal void registerArtistChanged(MetaDataChangedEventHandler onArtistChanged)
        {
            ArtistChanged = onArtistChanged;
            ArtistChanged?.Invoke(this, artist);
        }
        internal void registerAlbumChanged(MetaDataChangedEventHandler onAlbumChanged)
        {
            AlbumChanged = onAlbumChanged;
            AlbumChanged?.Invoke(this, album);
        }
        internal void registerTitleChanged(MetaDataChangedEventHandler onTitleChanged)
        {
            TitleChanged = onTitleChanged;
            TitleChanged?.Invoke(this, title);
        }
        internal void registerCoverArtUrlChanged(MetaDataChangedEventHandler onCoverArtUrlChanged)
        {
            CoverArtUrlChanged = onCoverArtUrlChanged;
            CoverArtUrlChanged?.Invoke(this, coverArtUrl);
        }
        public void registerPresetChanged(ValueChangedEventHandler onPresetChanged)
        {
            PresetChanged = onPresetChanged;
            PresetChanged?.Invoke(this, preset);
        }

        public void registerGroupedStateChanged(StateChangedEventHandler onGroupStateChanged)
        {
            GroupedStateChanged = onGroupStateChanged;
            GroupedStateChanged?.Invoke(this, isGrouped);
        }

        public void registerSourceChanges(SourceChangedEventHandler onSoureChanged)
        {
            SourceChanged = onSoureChanged;
            SourceChanged?.Invoke(this, source);
        }

        /*
         * Helper
         */
        internal void SetVolume(int value)
        {
            // Clamps to 0..100: -5 becomes 0 and 120 becomes 100. It then sends the value and
            // raises VolumeChanged every time, even when nothing changed. The volume field is not
            // written here; the callers do that.
            if (value < 0)
            {
                value = 0;
            }
            else if (value > 100)
            {
                value = 100;
            }
            SendVolume(value);
            VolumeChanged?.Invoke(this, value);
        }

        internal void ToggleMute()
        {
            if (mute)
            {
            }
            else
            {
            }
        }

        /// <summary>
        /// Decides from the last known IsPaused: when paused it sends Play, and in every other
        /// state, including stopped, it sends Pause.
        /// </summary>
        internal void TogglePlayPause()
        {
            if (IsPaused)
            {
                Play();
            }
            else
            {
                Pause();
            }
        }
    }
}
