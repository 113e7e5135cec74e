/*
 * Class-level marker whose Allow flag, fixed at construction, tells AutofacLocator whether to
 * register the marked type.
 */
using System;

namespace CYSARIA.IA.TCG.LogicCore
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AutofacAttribute : Attribute
    {
        private bool _allow;

        public bool Allow
        {
            get { return _allow; }
        }

        public AutofacAttribute(bool allow)
        {
            _allow = allow;
        }
    }
}
