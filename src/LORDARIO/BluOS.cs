/*
 * Declares the event delegate signatures and enums for player status. Each delegate pairs a sender
 * with one payload: text, a flag, a repeat mode, a source or an int. bo_state maps lowercase state
 * strings from XML onto its members.
 */
using System;
using System.Timers;
using LORDARIO.BluOS;

namespace LORDARIO
{
    public delegate void MetaDataChangedEventHandler(
        object sender,
        String text
    );

    public delegate void NotificationEventHandler(
        object sender
    );

    public delegate void StateChangedEventHandler(
        object sender,
        Boolean state
    );

    public delegate void RepeatStateChangedEventHandler(
        object sender,
        RepeatState state
    );

    public delegate void SourceChangedEventHandler(
        object sender,
        AudioSource source
    );

    public delegate void ValueChangedEventHandler(
        object sender,
        int value
    );

    /// <summary>
    /// Values are set explicitly, so int casts stay stable if members are reordered, and 0 makes
    /// UNKNOWN the default of an unset field.
    /// </summary>
    public enum AudioSource
    {
        UNKNOWN = 0,
        DAB = 1,
        FM_RADIO = 2,
        I_RADIO = 3,
        PODCAST = 4,
        CD = 5,
        BT = 6,
        PHONO = 7,
        Aux1 = 8,
        Aux2 = 9,
        Optical = 10,
        Coaxial = 11,
        HDMI = 12,
        SPOTIFY = 13,
        AMAZON = 14,
        TIDAL = 15,
        DEEZER = 16,
        NAPSTER = 17,
        QOBUZ = 18,
        MY_MUSIC = 19,
    }

    public enum RepeatState
    {
        REPEAT_OFF = 0,
        REPEAT_ALL = 1,
        REPEAT_ONE = 2
    }
}

namespace LORDARIO.BluOS
{
    public enum bo_state
    {
        /// <summary>
        /// XmlEnumAttribute fixes the exact string XmlSerializer reads and writes for each member,
        /// and text outside these five values fails deserialization.
        /// </summary>
        [System.Xml.Serialization.XmlEnumAttribute("stop")]
        stop,

        [System.Xml.Serialization.XmlEnumAttribute("play")]
        play,

        [System.Xml.Serialization.XmlEnumAttribute("pause")]
        pause,

        [System.Xml.Serialization.XmlEnumAttribute("connecting")]
        connecting,

        [System.Xml.Serialization.XmlEnumAttribute("stream")]
        stream,
    }
}
