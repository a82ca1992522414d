// Stand-in for the maker's integration-module SDK: the design-time plug-in contracts.
using System;
using System.Collections.Generic;
using Evmeto.IntegrationModule.Common;

namespace Evmeto.IntegrationModule.Discovery
{
    public interface IDiscoveryGateway
    {
        void DesignActivity(IDesignContext context);
        void FinalizeActivity(IFinalizeContext context);
    }

    public interface IDesignContext
    {
        string ActivityName { get; }
        IDictionary<string, string> Properties { get; }
        IDiscoveryBuilder AddDiscovery(string name);
        IActivityParameterBuilder AddParameter(string name);
        IActivityFilterBuilder AddFilter(string name);
        IActivityOutputBuilder AddOutput(string name);
    }

    public interface IDiscoveryBuilder
    {
        IDiscoveryBuilder WithValue(string value);
        IDiscoveryBuilder WithValues(IEnumerable<string> values);
    }

    public interface IActivityParameterBuilder
    {
        IActivityParameterBuilder WithDataType(Type dataType);
        IActivityParameterBuilder IsMandatory(bool mandatory);
        IActivityParameterBuilder IsDynamic(bool dynamic);
        IActivityParameterBuilder WithDisplayName(string displayName);
        IActivityParameterBuilder WithDefaultValue(object defaultValue);
        IActivityParameterBuilder WithValues(IEnumerable<object> values);
        IActivityParameterBuilder AllowEmptyString(bool allow);
    }

    public interface IActivityFilterBuilder
    {
        IActivityFilterBuilder WithDisplayName(string displayName);
        IActivityFilterBuilder WithDataType(Type dataType);
        IActivityFilterBuilder WithOperators(FilterOperator operators);
    }

    public interface IActivityOutputBuilder
    {
        IActivityOutputBuilder WithDisplayName(string displayName);
        IActivityOutputBuilder WithDescription(string description);
        IActivityOutputBuilder WithDataType(Type dataType);
    }

    public interface IFinalizeContext
    {
        string ActivityName { get; }
        IDictionary<string, string> Properties { get; }
        ICommandActivityBuilder UseParameterSet(string name);
        IEnumerable<FilterDescriptor> ListFiltersThatAreSet();
    }

    public interface ICommandActivityBuilder
    {
        IParameterBindingBuilder SetParameter(string name);
    }

    public interface IParameterBindingBuilder
    {
        ICommandActivityBuilder ToConstantValue(object value);
        ICommandActivityBuilder ToParameter(string parameterName);
        ICommandActivityBuilder ToHashTableExpression(IFormatProvider formatProvider);
        ICommandActivityBuilder ToFilterExpression(IFormatProvider formatProvider);
    }

    // The operators a filter offers in the designer.
    [Flags]
    public enum FilterOperator
    {
        None = 0,
        Equality = 1,
        Inequality = 2,
        GreaterThan = 4,
        LessThan = 8,
        GreaterThanOrEqual = 16,
        LessThanOrEqual = 32,
        Like = 64,
        NotLike = 128,
        StringEqualityOr = Equality | Inequality,
        IntegerOrGreater = GreaterThan | GreaterThanOrEqual,
        StringWildcard = Like | NotLike,
        DateTimeComparison = GreaterThan | LessThan | GreaterThanOrEqual | LessThanOrEqual
    }

    public class DiscoveryException : Exception
    {
        public DiscoveryException(string message) : base(message)
        {
        }
    }
}
