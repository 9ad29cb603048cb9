// Stand-in for MMI and the CIM server: method parameters and the results of a method call.
using Microsoft.Management.Infrastructure.Generic;

namespace Microsoft.Management.Infrastructure
{
    public class CimMethodParameter
    {
        private CimMethodParameter(string name, object value, CimType type, CimFlags flags)
        {
            Name = name;
            Value = value;
            CimType = type;
            Flags = flags;
        }

        public string Name { get; }

        public object Value { get; set; }

        public CimType CimType { get; }

        public CimFlags Flags { get; }

        /// <summary>
        /// A parameter whose CIM type follows the .NET type of its value.
        /// </summary>
        public static CimMethodParameter Create(string name, object value, CimFlags flags)
        {
            return new CimMethodParameter(name, value, CimTypes.Of(value), flags);
        }
    }

    public class CimMethodParametersCollection : CimKeyedCollection<CimMethodParameter>
    {
        public CimMethodParametersCollection()
            : base(p => p.Name)
        {
        }
    }

    public abstract class CimMethodResultBase
    {
    }

    /// <summary>
    /// What a finished method call gives back.
    /// </summary>
    public class CimMethodResult : CimMethodResultBase
    {
        internal CimMethodResult(object returnValue, CimMethodParametersCollection outParameters)
        {
            ReturnValue = CimMethodParameter.Create("ReturnValue", returnValue, CimFlags.None);
            OutParameters = outParameters;
        }

        public CimMethodParameter ReturnValue { get; }

        public CimReadOnlyKeyedCollection<CimMethodParameter> OutParameters { get; }
    }

    /// <summary>
    /// One item that a method streamed before it finished.
    /// </summary>
    public class CimMethodStreamedResult : CimMethodResultBase
    {
        internal CimMethodStreamedResult(string parameterName, object itemValue)
        {
            ParameterName = parameterName;
            ItemValue = itemValue;
        }

        public string ParameterName { get; }

        public object ItemValue { get; }
    }
}
