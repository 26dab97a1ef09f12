/*
 * Wraps a CLR Type that can be reassigned later, while equality and hashing stay tied to the
 * constructor's type.
 */
using System;

namespace Korzh.EasyQuery
    {
        public class ObjectModelType : IEquatable<ObjectModelType>
        {
            /// <summary>
            /// Equals and GetHashCode read only this field, so reassigning Type never changes an
            /// instance's hash-based lookups.
            /// </summary>
            private Type initialType;
            public ObjectModelType(Type type)
            {
                this.Type = type;
                this.initialType = type;
            }

            public Type Type { get; set; }

            public bool Equals(ObjectModelType other)
            {    
                return other != null && initialType.Equals(other.initialType);
            }

            public override bool Equals(object obj) => Equals(obj as ObjectModelType);
            public override int GetHashCode() => initialType.GetHashCode();
        }
    }
