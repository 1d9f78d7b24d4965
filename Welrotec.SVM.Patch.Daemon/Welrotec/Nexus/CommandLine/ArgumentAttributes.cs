namespace Welrotec.Nexus.CommandLine {
    using System;
    using System.Linq;

    //======================================================================
    /// <summary>
    /// Flags a method to be associated with a given scheme, which directs a
    /// target invocation handler. The method must take one string, an array of strings
    /// or an enumerable of strings. The method can be any access level
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class UrlHandlerAttribute : Attribute {
        public readonly string Scheme;
        /// <summary>
        /// Opaque integer stored unchanged. These attributes give it no meaning.
        /// </summary>
        public readonly int CustomFlags;

        /// <summary>
        /// Only one scheme fits per method, since AllowMultiple is false. The scheme is stored
        /// exactly as given, and flags default to 0.
        /// </summary>
        public UrlHandlerAttribute(string scheme, int flags = 0) {
            this.Scheme = scheme;
            this.CustomFlags = flags;
        } // ctor

    } // UrlHandlerAttribute

    //======================================================================
    /// <summary>
    /// Flag a method to execute for a given argument verb. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class VerbAttribute : Attribute {
        public readonly string ShortFlag;
        public readonly string LongFlag;
        public readonly int CustomFlags;

        /// <summary>
        /// Both flags default to null, so the attribute may name neither form, either one, or both.
        /// A null field means that form was not given.
        /// </summary>
        public VerbAttribute(string shortFlag = null, string longFlag = null, int flags = 0) {
            ShortFlag = shortFlag;
            LongFlag = longFlag;
            CustomFlags = flags;
        } // ctor

    } // VerbAttribute

    //======================================================================
    /// <summary>
    /// Flags an argument to take a positional argument in the arg list,
    /// ignoring any named flags. Applies on a method parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PositionalAttribute : Attribute {
        /// <summary>
        /// Holds no data. Its presence alone marks the parameter.
        /// </summary>
        public PositionalAttribute() {
        } // ctor
    } // PositionalAttribute

    //======================================================================
    /// <summary>
    /// Requires a named argument for the property or parameter.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Property |
        AttributeTargets.Parameter, AllowMultiple =false
    )]
    public class NamedAttribute : Attribute {
        public readonly string ShortFlag;
        public readonly string LongFlag;

        /// <summary>
        /// Same defaults as VerbAttribute. Only one NamedAttribute may sit on a property or
        /// parameter.
        /// </summary>
        public NamedAttribute(string shortFlag = null, string longFlag = null) {
            ShortFlag = shortFlag;
            LongFlag = longFlag;
        } // ctor

    } // NamedAttribute

    //======================================================================
    /// <summary>
    /// Hide an argument interpreter method, property, field or parameter from the usage description
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | 
        AttributeTargets.Property | 
        AttributeTargets.Field |
        AttributeTargets.Parameter, 
        AllowMultiple = false
    )]
    public class UndocumentedAttribute : Attribute {
        /// <summary>
        /// Marker only. Nothing is stored.
        /// </summary>
        public UndocumentedAttribute() { }
    } // UndocumentedAttribute

} // ns Welrotec.Nexus.CommandLine
