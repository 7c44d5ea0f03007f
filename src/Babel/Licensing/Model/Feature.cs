/*
 * Holds one licensed feature: a name, an optional id and description, an expiry date, payload data
 * and a key. The properties set fields with no checks. The constructors only require the name,
 * plus the data when it is passed. The copy constructor clones both byte arrays, so changing the
 * copy's bytes leaves the original unchanged.
 */
using System;

using Babel.Properties;


namespace Babel.Licensing
{
    public sealed class Feature
    {
        private string id;

        private string name;

        private string description;

        /// <summary>
        /// Null means no expiry date has been set.
        /// </summary>
        private DateTime? expiredDate;

        private byte[] data;

        private byte[] key;

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public DateTime? ExpireDate
        {
            get { return this.expiredDate; }
            set { this.expiredDate = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so callers can change the feature's bytes in place.
        /// </summary>
        public byte[] Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        public byte[] Key
        {
            get { return this.key; }
            set { this.key = value; }
        }


        /// <summary>
        /// Id, description, expiry, data and key stay null until set.
        /// </summary>
        public Feature(string name)
        {
            if (name == null)
                throw new ArgumentNullException(Constants.Id51677);


            this.name = name;
        }

        /// <summary>
        /// The array reference is stored, not cloned, so later changes by the caller show through
        /// Data.
        /// </summary>
        public Feature(string name, byte[] data)
        {
            if (name == null)
                throw new ArgumentNullException(Constants.Id51677);
            if (data == null)
                throw new ArgumentNullException(Constants.Id49101);


            this.name = name;
            this.data = data;
        }

        /// <summary>
        /// Strings and the date are copied as values, and null arrays stay null.
        /// </summary>
        public Feature(Feature other)
        {
            if (other == null)
                throw new ArgumentNullException(Constants.Id36430);


            this.id = other.Id;
            this.name = other.Name;
            this.expiredDate = other.ExpireDate;
            this.description = other.Description;

            // clone data
            if (other.Data != null)
                this.data = (byte[])other.Data.Clone();

            if (other.Key != null)
                this.key = (byte[])other.Key.Clone();
        }
    }
}
