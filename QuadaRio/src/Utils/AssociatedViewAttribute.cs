/*
 * Marks a class with one associated view Type; subclasses inherit the mark, and repeating it is
 * disallowed.
 */
using System;

namespace QuadaRio.Utils {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    class AssociatedViewAttribute : Attribute {
        public Type ViewType { get; set; }
        public AssociatedViewAttribute(Type type) {
            ViewType = type;
        }
    }
}
