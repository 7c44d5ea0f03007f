/*
 * Holds a named string value with an optional id. The constructors require a non-null name, and
 * the two-argument form also requires a non-null value. The properties set fields without checks.
 */
using System;

using Babel.Properties;


namespace Babel.Licensing
{
    public sealed class Field
    {
        private string id;

        private string name;

        private string value;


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

        /// <summary>
        /// The setter accepts any value, including null.
        /// </summary>
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }


        public Field(string name, string value)
        {
            if (name == null)
                throw new ArgumentNullException(Constants.Id51677);
            if (value == null)
                throw new ArgumentNullException(Constants.Id46250);


            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// Value and Id stay null until set.
        /// </summary>
        public Field(string name)
        {
            if (name == null)
                throw new ArgumentNullException(Constants.Id51677);


            this.name = name;
        }

        /// <summary>
        /// Copying the three string references is enough, because strings are immutable. The copy
        /// and the original can then change independently.
        /// </summary>
        public Field(Field other)
        {
            if (other == null)
                throw new ArgumentNullException(Constants.Id36430);


            this.id = other.Id;
            this.name = other.Name;
            this.value = other.Value;
        }
    }
}
