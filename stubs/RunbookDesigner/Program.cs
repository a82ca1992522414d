// Stand-in for the maker's runbook designer: loads DiscoveryGateway, designs one activity, then finalizes it.
using System;
using System.Collections.Generic;
using System.Linq;
using Evmeto.Azure.DevOps.Discovery;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Discovery;

namespace RunbookDesigner
{
    public static class Program
    {
        // RunbookDesigner <activity> Key=Value ... Filter=<name> <Operator> <value> ...
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    throw new ArgumentException("Usage: RunbookDesigner <activity> Key=Value ... [\"Filter=<name> <Operator> <value>\" ...]");
                }

                var properties = new Dictionary<string, string>();
                var filters = new List<FilterDescriptor>();
                foreach (var arg in args.Skip(1))
                {
                    var split = arg.IndexOf('=');
                    if (split < 1)
                    {
                        throw new ArgumentException($"'{arg}' is not Key=Value.");
                    }
                    var key = arg.Substring(0, split);
                    var value = arg.Substring(split + 1);
                    if (key != "Filter")
                    {
                        properties[key] = value;
                        continue;
                    }
                    var parts = value.Split(' ', 3);
                    if (parts.Length < 2)
                    {
                        throw new ArgumentException($"'{arg}' is not Filter=<name> <Operator> <value>.");
                    }
                    filters.Add(new FilterDescriptor
                    {
                        Name = parts[0],
                        Operator = Enum.Parse<Evmeto.IntegrationModule.Common.FilterOperator>(parts[1], true),
                        Value = parts.Length > 2 ? parts[2] : string.Empty
                    });
                }

                var gateway = new DiscoveryGateway();
                var design = new DesignContext(args[0], properties);
                gateway.DesignActivity(design);
                foreach (var d in design.Discoveries)
                {
                    Console.WriteLine($"Discovery {d.Name} = '{d.Value}'; choices: {string.Join(", ", d.Values)}");
                }
                foreach (var p in design.Parameters)
                {
                    Console.WriteLine($"Parameter {Label(p.Name, p.DisplayName)}: {p.DataType.Name}"
                        + (p.Mandatory ? ", mandatory" : "") + (p.Dynamic ? ", dynamic" : "")
                        + (p.EmptyStringAllowed ? ", allows empty string" : "")
                        + (p.DefaultValue != null ? $", default '{p.DefaultValue}'" : "")
                        + (p.Values.Any() ? $"; choices: {string.Join(", ", p.Values)}" : ""));
                }
                foreach (var f in design.Filters)
                {
                    Console.WriteLine($"Filter {Label(f.Name, f.DisplayName)}: {f.DataType.Name}; operators: {f.Operators}");
                }
                foreach (var o in design.Outputs)
                {
                    Console.WriteLine($"Output {Label(o.Name, o.DisplayName)}: {o.DataType.Name}"
                        + (string.IsNullOrEmpty(o.Description) ? "" : $" - {o.Description}"));
                }

                var finalize = new FinalizeContext(design.ActivityName, properties, design.Parameters, filters);
                gateway.FinalizeActivity(finalize);
                Console.WriteLine($"Parameter set: {finalize.ParameterSet}");
                Console.WriteLine(finalize.ToCommandLine());
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static string Label(string name, string displayName)
        {
            return displayName == null || displayName == name ? name : $"{name} ({displayName})";
        }
    }
}
