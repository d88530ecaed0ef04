/*
 * Maps the XML body of the device's /Status response onto properties for XmlSerializer. The root
 * element name comes from the class name, status. Missing elements keep their defaults, null or 0.
 * Text that cannot be read as the declared type makes Deserialize throw, which ReadValues catches
 * and shows as Read Error.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace LORDARIO.BluOS
{
    public class status
    {
        /// <summary>
        /// The etag is an attribute on the root element; every other field is a child element.
        /// </summary>
        [XmlAttribute(AttributeName = "etag")]
        public String Etag { get; set; }

        [XmlElement(ElementName = "action")]
        public String Action { get; set; }

        [XmlElement(ElementName = "album")]
        public String Album { get; set; }

        [XmlElement(ElementName = "artist")]
        public String Artist { get; set; }

        [XmlElement(ElementName = "image")]
        public String Image { get; set; }

        [XmlElement(ElementName = "alarmsecondsremaining")]
        public int AlarmSecondsRemaining { get; set; }

        [XmlElement(ElementName = "canMovePlayback")]
        public bool CanMovePlayback { get; set; }

        [XmlElement(ElementName = "canSeek")]
        public int CanSeek { get; set; }

        [XmlElement(ElementName = "db")]
        public float DB { get; set; }

        [XmlElement(ElementName = "groupName")]
        public String GroupName { get; set; }

        [XmlElement(ElementName = "groupVolume")]
        public String GroupVolume { get; set; }

        /// <summary>
        /// ReadValues reads 1 as muted and any other number as not muted.
        /// </summary>
        [XmlElement(ElementName = "mute")]
        public int Mute { get; set; }

        [XmlElement(ElementName = "muteDb")]
        public String MuteDB { get; set; } //string

        [XmlElement(ElementName = "muteVolume")]
        public int MuteVolume { get; set; }

        [XmlElement(ElementName = "name")]
        public String Name { get; set; }

        [XmlElement(ElementName = "pid")]
        public int PlayQueueID { get; set; }

        /// <summary>
        /// A missing element leaves 0, which ReadValues passes on as PresetState.
        /// </summary>
        [XmlElement(ElementName = "prid")]
        public int PresetID { get; set; }

        [XmlElement(ElementName = "is_preset")]
        public int IsPreset { get; set; }

        /// <summary>
        /// Numeric repeat mode, converted by IntToRepeatState.
        /// </summary>
        [XmlElement(ElementName = "repeat")]
        public int Repeat { get; set; }

        [XmlElement(ElementName = "serviceName")]
        public String ServiceName { get; set; }

        /// <summary>
        /// ReadValues reads 1 as shuffle on.
        /// </summary>
        [XmlElement(ElementName = "shuffle")]
        public int Shuffle { get; set; }

        [XmlElement(ElementName = "song")]
        public int Song { get; set; }

        [XmlElement(ElementName = "streamUrl")]
        public String StreamUrl { get; set; }

        [XmlElement(ElementName = "title1")]
        public String Title1 { get; set; }

        [XmlElement(ElementName = "title2")]
        public String Title2 { get; set; }

        [XmlElement(ElementName = "title3")]
        public String Title3 { get; set; }

        [XmlElement(ElementName = "twoline_title1")]
        public String TwoLine_Title1 { get; set; }

        [XmlElement(ElementName = "twoline_title2")]
        public String TwoLine_Title2 { get; set; }

        [XmlElement(ElementName = "totlen")]
        public  double TotalLength { get; set; }

        [XmlElement(ElementName = "secs")]
        public double Seconds { get; set; }

        [XmlElement(ElementName = "volume")]
        public int Volume { get; set; }

        /// <summary>
        /// The element text has to match a bo_state member name; an unknown name makes Deserialize
        /// throw.
        /// </summary>
        [XmlElement(ElementName = "state")]
        public bo_state State { get; set; }
    }
}
