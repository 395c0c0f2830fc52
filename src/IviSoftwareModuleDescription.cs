using System.Xml.Serialization;

namespace Keysight.Ccl.Api.Lxi
{
    /// <summary>
    /// Contains the overrideable strings for the IviSw module within the LXIIdentificationDocuemnt.
    /// </summary>
    public class IviSoftwareModuleDescription
    {
        private string m_name;
        private string m_comment;

        /// <summary>
        /// Initializes a new instance of the <see cref="IviSoftwareModuleDescription"/> class.
        /// </summary>
        public IviSoftwareModuleDescription(string name)
        {
            // Comment stays null when only a name is given.
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IviSoftwareModuleDescription"/> class.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="comment">Comment.</param>
        public IviSoftwareModuleDescription(string name, string comment)
        {
            Name = name;
            Comment = comment;
        }

        /// <summary>
        /// Gets or sets friendly name of the installed software module.
        /// </summary>
        public string Name
        {
            get
            {
                return m_name;
            }

            set
            {
                // Assigns only when the value differs, so a same-value set leaves the field
                // untouched.
                if (m_name != value)
                {
                    m_name = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets comment for the installed software module.
        /// </summary>
        public string Comment
        {
            get
            {
                return m_comment;
            }

            set
            {
                // Same-value sets leave the field untouched, matching Name.
                if (m_comment != value)
                {
                    m_comment = value;
                }
            }
        }
    }
}
