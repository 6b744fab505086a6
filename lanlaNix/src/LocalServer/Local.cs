using System;
using System.Collections.Generic;
using System.Linq;
using lanlaNix.LocalServer.Helper;
namespace lanlaNix.LocalServer
{
    public sealed class Local : LLocal, IEquatable<Local>
    {
        public Local() : base(32) { }
        bool IEquatable<Local>.Equals(Local other)
        {
            // Two Local values are equal when their entities are equal; a non-Local argument,
            // null included, is not equal.
            return ((IEquatable<BEntity>)Entity).Equals(other.Entity);
        }
        public override bool Equals(object obj)
        {
            return obj is Local && ((IEquatable<Local>)this).Equals((Local)obj);
        }
        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }
        /// <summary>
        /// After this call WritableValues throws and IsReadOnly reports true, so the record can no
        /// longer be changed.
        /// </summary>
        internal void MakeReadOnly()
        {
            prohibited = true;
        }
        protected override Dictionary<String, object> WritableValues()
        {
            if (prohibited)
            {
                throw new Exception("Readonly, use This.Select()");
            }
            return base.WritableValues();
        }
        protected override string StringIntern(string key)
        {
            // Keys are interned through the shared pool so equal key strings share one instance.
            return lanlaNix.ByteCodes.StringPool.Intern(key);
        }
        public override bool IsReadOnly
        {
            get
            {
                return prohibited;
            }
        }
    }
}
