/*
 * A method attribute that can be repeated on one method, storing a generator name from its
 * constructor, an optional Type, and a NotNull flag that defaults to true.
 */
using System;

namespace NorviVan {
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal class TerminalArgAttribute : Attribute {
    public string GeneratorName { get; set; }
    public System.Type type { get; set; }

    bool requireNotNull = true;
    public bool NotNull {
        get {
            return requireNotNull;
        }
        set {
            requireNotNull = value;
        }
    }

    public TerminalArgAttribute(string argFunction) {
        GeneratorName = argFunction;
    }
}

}
