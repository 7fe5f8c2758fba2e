/*
 * Declares the metadata used to describe provider methods: a name-and-type pair for a method
 * argument, and attributes that mark a method as a provider method and name its parameters.
 * ProviderMethodAttribute carries an optional method name and a Static flag that is true unless
 * set otherwise. ProviderMethodParameterAttribute hands its name to
 * ThrowHelper.CheckArgumenNotEmptyOrNull, while ProviderThisParameterAttribute stores its name
 * without any check. All three attributes allow one use per target and are not inherited.
 */
using System;

namespace Cyleno.EMS.ClientAPI
{
    #region  Provider methods

    public class MethodArgument
    {
        public readonly string Name;
        public readonly Type ArgType;

        public MethodArgument(string name, Type type)
        {
            Name = name;
            ArgType = type;
        }
    }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple=false, Inherited=false)]
    public class ProviderMethodAttribute : Attribute
    {
        private string m_methodName;
        /// <summary>
        /// Defaults to true, so a method is treated as static unless the attribute sets Static to
        /// false.
        /// </summary>
        private bool m_static = true;

        public ProviderMethodAttribute()
        {
        }
        /// <summary>
        /// With the parameterless constructor MethodName stays null until it is set through the
        /// property.
        /// </summary>
        public ProviderMethodAttribute(string methodName)
        {
            this.m_methodName = methodName;
        }

        public string MethodName
        {
            get { return m_methodName; }
            set { m_methodName = value; }
        }
        public bool Static
        {
            get { return this.m_static; }
            set { m_static = value; }
        }
    }
    [AttributeUsage(AttributeTargets.Parameter , AllowMultiple = false , Inherited =false)]
    public class ProviderMethodParameterAttribute : Attribute
    {
        private string m_parameterName;

        public ProviderMethodParameterAttribute(string parameterName)
        {
            ThrowHelper.CheckArgumenNotEmptyOrNull(parameterName, "parameterName");
            this.m_parameterName = parameterName;
        }
        public string ParameterName
        {
            get { return m_parameterName; }
        }
    };
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class ProviderThisParameterAttribute : Attribute
    {
        private string m_parameterName;

        public ProviderThisParameterAttribute(string parameterName)
        {
            // Stored without validation, so a null or empty name is accepted here.
            this.m_parameterName = parameterName;
        }
        public string ParameterName
        {
            get { return m_parameterName; }
        }
    };
    #endregion //Eof Provider methods
}
