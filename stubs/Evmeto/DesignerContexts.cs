// Stand-in for the runbook designer host's contexts: they record what a plug-in designs and finalizes.
using System;
using System.Collections.Generic;
using System.Linq;
using Evmeto.IntegrationModule.Common;

namespace Evmeto.IntegrationModule.Discovery
{
    public class DesignContext : IDesignContext
    {
        public DesignContext(string activityName, IDictionary<string, string> properties)
        {
            ActivityName = activityName;
            Properties = properties ?? new Dictionary<string, string>();
        }

        public string ActivityName { get; }
        public IDictionary<string, string> Properties { get; }
        public List<DesignDiscovery> Discoveries { get; } = new List<DesignDiscovery>();
        public List<DesignParameter> Parameters { get; } = new List<DesignParameter>();
        public List<DesignFilter> Filters { get; } = new List<DesignFilter>();
        public List<DesignOutput> Outputs { get; } = new List<DesignOutput>();

        public IDiscoveryBuilder AddDiscovery(string name) => Add(Discoveries, new DesignDiscovery(name));
        public IActivityParameterBuilder AddParameter(string name) => Add(Parameters, new DesignParameter(name));
        public IActivityFilterBuilder AddFilter(string name) => Add(Filters, new DesignFilter(name));
        public IActivityOutputBuilder AddOutput(string name) => Add(Outputs, new DesignOutput(name));

        private static T Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return item;
        }
    }

    public class DesignDiscovery : IDiscoveryBuilder
    {
        public DesignDiscovery(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Value { get; private set; }
        public List<string> Values { get; private set; } = new List<string>();

        public IDiscoveryBuilder WithValue(string value)
        {
            Value = value;
            return this;
        }

        public IDiscoveryBuilder WithValues(IEnumerable<string> values)
        {
            Values = values.ToList();
            return this;
        }
    }

    // A parameter with no data type set is a string, as are filters and outputs.
    public class DesignParameter : IActivityParameterBuilder
    {
        public DesignParameter(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Type DataType { get; private set; } = typeof(string);
        public bool Mandatory { get; private set; }
        public bool Dynamic { get; private set; }
        public string DisplayName { get; private set; }
        public object DefaultValue { get; private set; }
        public List<object> Values { get; private set; } = new List<object>();
        public bool EmptyStringAllowed { get; private set; }

        public IActivityParameterBuilder WithDataType(Type dataType)
        {
            DataType = dataType;
            return this;
        }

        public IActivityParameterBuilder IsMandatory(bool mandatory)
        {
            Mandatory = mandatory;
            return this;
        }

        public IActivityParameterBuilder IsDynamic(bool dynamic)
        {
            Dynamic = dynamic;
            return this;
        }

        public IActivityParameterBuilder WithDisplayName(string displayName)
        {
            DisplayName = displayName;
            return this;
        }

        public IActivityParameterBuilder WithDefaultValue(object defaultValue)
        {
            DefaultValue = defaultValue;
            return this;
        }

        public IActivityParameterBuilder WithValues(IEnumerable<object> values)
        {
            Values = values.ToList();
            return this;
        }

        public IActivityParameterBuilder AllowEmptyString(bool allow)
        {
            EmptyStringAllowed = allow;
            return this;
        }
    }

    public class DesignFilter : IActivityFilterBuilder
    {
        public DesignFilter(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; private set; }
        public Type DataType { get; private set; } = typeof(string);
        public FilterOperator Operators { get; private set; }

        public IActivityFilterBuilder WithDisplayName(string displayName)
        {
            DisplayName = displayName;
            return this;
        }

        public IActivityFilterBuilder WithDataType(Type dataType)
        {
            DataType = dataType;
            return this;
        }

        public IActivityFilterBuilder WithOperators(FilterOperator operators)
        {
            Operators = operators;
            return this;
        }
    }

    public class DesignOutput : IActivityOutputBuilder
    {
        public DesignOutput(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public Type DataType { get; private set; } = typeof(string);

        public IActivityOutputBuilder WithDisplayName(string displayName)
        {
            DisplayName = displayName;
            return this;
        }

        public IActivityOutputBuilder WithDescription(string description)
        {
            Description = description;
            return this;
        }

        public IActivityOutputBuilder WithDataType(Type dataType)
        {
            DataType = dataType;
            return this;
        }
    }

    // Built from the design's parameters and the filters the user set; records the bindings and
    // renders them as the command line the runbook runs.
    public class FinalizeContext : IFinalizeContext, ICommandActivityBuilder
    {
        private readonly List<FilterDescriptor> _filters;

        public FinalizeContext(string activityName, IDictionary<string, string> properties,
            IEnumerable<DesignParameter> parameters, IEnumerable<FilterDescriptor> filtersThatAreSet)
        {
            ActivityName = activityName;
            Properties = properties ?? new Dictionary<string, string>();
            DynamicParameters = (parameters ?? Enumerable.Empty<DesignParameter>()).Where(p => p.Dynamic).Select(p => p.Name).ToList();
            _filters = (filtersThatAreSet ?? Enumerable.Empty<FilterDescriptor>()).ToList();
        }

        public string ActivityName { get; }
        public IDictionary<string, string> Properties { get; }
        public List<string> DynamicParameters { get; }
        public string ParameterSet { get; private set; }
        public List<ParameterBinding> Bindings { get; } = new List<ParameterBinding>();

        public ICommandActivityBuilder UseParameterSet(string name)
        {
            ParameterSet = name;
            return this;
        }

        public IEnumerable<FilterDescriptor> ListFiltersThatAreSet() => _filters;

        public IParameterBindingBuilder SetParameter(string name) => new ParameterBinding(this, name);

        // e.g. Get-DevOpsWorkItem -Filters @(...) -Connection ${Connection} -Collection 'DefaultCollection'
        public string ToCommandLine()
        {
            return string.Join(" ", new[] { ActivityName }.Concat(Bindings.Select(b => "-" + b.Name + " " + b.Expression)));
        }
    }

    // One command parameter and the expression it is bound to; recorded once a To... method is called.
    public class ParameterBinding : IParameterBindingBuilder
    {
        private readonly FinalizeContext _context;

        internal ParameterBinding(FinalizeContext context, string name)
        {
            _context = context;
            Name = name;
        }

        public string Name { get; }
        public string Expression { get; private set; }

        public ICommandActivityBuilder ToParameter(string parameterName)
        {
            return Bind(Variable(parameterName));
        }

        public ICommandActivityBuilder ToConstantValue(object value)
        {
            return Bind(string.Format(new PowerShellFormatProvider(), "{0}", value));
        }

        public ICommandActivityBuilder ToHashTableExpression(IFormatProvider formatProvider)
        {
            var names = _context.DynamicParameters;
            var entries = names.Select(n => string.Format(formatProvider, "{0} = ", n) + Variable(n)).ToList();
            return Bind(entries.Any() ? "@{ " + string.Join("; ", entries) + " }" : "@{}");
        }

        public ICommandActivityBuilder ToFilterExpression(IFormatProvider formatProvider)
        {
            var filters = _context.ListFiltersThatAreSet().ToList();
            var items = filters.Select(f => string.Format(formatProvider,
                "[pscustomobject]@{{ Name = {0}; Operator = {1}; Value = {2} }}", f.Name, f.Operator, f.Value));
            return Bind("@(" + string.Join(", ", items) + ")");
        }

        // ${...} takes any name, spaces included; only a backtick and a closing brace need escaping.
        private static string Variable(string name)
        {
            return "${" + name.Replace("`", "``").Replace("}", "`}") + "}";
        }

        private ICommandActivityBuilder Bind(string expression)
        {
            Expression = expression;
            _context.Bindings.Add(this);
            return _context;
        }
    }
}
