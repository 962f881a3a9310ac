/*
 * Base for named items that take their name, equality, hash and text from an IListItemWrapper. The
 * constructor is protected, so only subclasses are built, and a null wrapper is refused.
 */
using System;

namespace OfficeApplication.MSExcel
{
    public class ListItem
    {
        protected ListItem(IListItemWrapper wrapper)
        {
            if (wrapper == null)
            {
                throw new ArgumentNullException("wrapper");
            }
            Wrapper = wrapper;
        }

        public IListItemWrapper Wrapper { get; private set; }

        public string Name
        {
            get { return Wrapper.Name; }
        }

        /// <summary>
        /// Equal only to an instance of exactly the same runtime type whose wrapper is equal, so
        /// items of two different subclasses never match, even when their wrappers are equal.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other.GetType() != GetType())
            {
                return false;
            }
            return IsEquals((ListItem) other);
        }

        private bool IsEquals(ListItem other)
        {
            return Wrapper.Equals(other.Wrapper);
        }

        public override int GetHashCode()
        {
            // Depends only on the wrapper, which keeps it consistent with Equals.
            return Wrapper.GetHashCode()*397;
        }

        public override string ToString()
        {
            return string.Format("({0})" , Wrapper);
        }
    }
}
