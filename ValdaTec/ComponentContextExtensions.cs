using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;

namespace ValdaTec
{
    public static class ComponentContextExtensions
    {
        /// <summary>
        /// Obtains Autofac parameters that can be passed into Autofac's Resolve method.
        /// </summary>
        /// <param name="context">Component being constructed.</param>
        /// <param name="service">Type to resolve constructor parameters for.</param>
        /// <param name="values">Values that should be passed into the constructor, in the order they should be passed in. Null values are allowed if constructor parameter is not a value type (e.g. use empty string if you want to specify a string param value of "")</param>
        public static Parameter[] GetCtorParams(this IComponentContext context, Service service, object[] values)
        {
            foreach (IComponentRegistration reg in context.ComponentRegistry.RegistrationsFor(service))
            {
                //get only ctors with at least as many parameters as values we're looking for and order by number of parameters ascending
                IOrderedEnumerable<System.Reflection.ConstructorInfo> ctors = reg.Activator.LimitType
                    .GetConstructors().Where(x => x.GetParameters().Length >= values.Length)
                    .OrderBy(x => x.GetParameters().Length);

                List<string> matchingCtorArgNames = new List<string>(); //store the ctor arg names that match the values we want here

                //go through the available ctors in ascending order of parameters length
                foreach (System.Reflection.ConstructorInfo curCtor in ctors)
                {
                    matchingCtorArgNames.Clear(); //clear existing values, based on the last ctor

                    var ctorParams = curCtor.GetParameters();

                    //go through all of the values we want to find and pull out a match, noting that we only want to match an argument one time! (can't have 2 int params with the same value, otherwise this is indeterminate!)
                    foreach (object value in values)
                    {
                        // Only Type.Name is compared, so namespaces are ignored. For a null value
                        // the left side is null and never equals a parameter's type name, so nulls
                        // always fall through to the reference-type search below.
                        System.Reflection.ParameterInfo match = ctorParams.FirstOrDefault(x => x.ParameterType.Name == value?.GetType().Name
                            && !matchingCtorArgNames.Contains(x.Name));

                        if (match != null)
                            matchingCtorArgNames.Add(match.Name);
                        else
                        {
                            if (value == null) //try to find the first ctor parameter that isn't already in matchingCtorArgNames and that isn't a ValueType, as null might be for a reference type
                            {
                                System.Reflection.ParameterInfo matchingRef = ctorParams.FirstOrDefault(x => !x.ParameterType.IsValueType
                                    && !matchingCtorArgNames.Contains(x.Name));

                                if (matchingRef != null)
                                    matchingCtorArgNames.Add(matchingRef.Name);
                                else
                                    break; //go to the next constructor
                            }
                            else
                                break; //go to the next constructor
                        }
                    }

                    // A break above leaves Count below values.Length, so a partial match moves on
                    // to the next constructor.
                    if (matchingCtorArgNames.Count == values.Length) //if we've found a match for values, then stop trying to find one
                        break;
                }

                if (matchingCtorArgNames.Count == values.Length) //if we've found a match for all of the values, then get transform into array of parameters
                {
                    List<Parameter> ret = new List<Parameter>();

                    // Exactly one name was added per value, in value order, so index i pairs each
                    // value with its parameter. Example: values {5, "x"} on ctor (string a, int b,
                    // int c) give b=5 and a="x", and c is left for Autofac to resolve.
                    for (int i = 0; i < values.Length; i++)
                        ret.Add(new NamedParameter(matchingCtorArgNames[i], values[i]));

                    return ret.ToArray(); //note that we want this to return as soon as it's determined, rather than continuing to go throught the rest of the registrations for Service, if there are any
                }
            }

            return new Parameter[0];
        }
    }
}
