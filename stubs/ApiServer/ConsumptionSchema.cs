// Stand-in for the app's back end: the GraphQL schema of consumption events (one insert mutation, one filtered query), run by GraphQL.NET.
using GraphQL;
using GraphQL.Types;

namespace ApiServer
{
    /// <summary>The back end's 64-bit integer scalar, named as the app's queries declare it.</summary>
    public class BigintGraphType : LongGraphType
    {
        public BigintGraphType() => Name = "bigint";
    }

    public class StringComparisonExp : InputObjectGraphType
    {
        public StringComparisonExp()
        {
            Name = "String_comparison_exp";
            Field<StringGraphType>("_eq");
        }
    }

    public class BigintComparisonExp : InputObjectGraphType
    {
        public BigintComparisonExp()
        {
            Name = "bigint_comparison_exp";
            Field<BigintGraphType>("_eq");
            Field<BigintGraphType>("_gt");
            Field<BigintGraphType>("_lte");
        }
    }

    /// <summary>Filter on events: every field given must match, and every filter in <c>_and</c>.</summary>
    public class ConsumptionEventBoolExp : InputObjectGraphType
    {
        public ConsumptionEventBoolExp()
        {
            Name = "neb_consumption_event_bool_exp";
            Field<ListGraphType<NonNullGraphType<ConsumptionEventBoolExp>>>("_and");
            Field<StringComparisonExp>("deviceSerialNumber");
            Field<BigintComparisonExp>("timestamp");
            Field<BigintComparisonExp>("userID");
        }
    }

    public class ConsumptionEventInsertInput : InputObjectGraphType
    {
        public ConsumptionEventInsertInput()
        {
            Name = "neb_consumption_event_insert_input";
            Field<NonNullGraphType<StringGraphType>>("deviceSerialNumber");
            Field<NonNullGraphType<IntGraphType>>("duration");
            Field<StringGraphType>("podId");
            Field<NonNullGraphType<BigintGraphType>>("timestamp");
            Field<NonNullGraphType<BigintGraphType>>("userID");
        }
    }

    public class ConsumptionEventType : ObjectGraphType<ConsumptionEvent>
    {
        public ConsumptionEventType()
        {
            Name = "neb_consumption_event";
            Field<NonNullGraphType<IntGraphType>>("id").Resolve(c => c.Source.Id);
            Field<StringGraphType>("podId").Resolve(c => c.Source.PodId);
            Field<NonNullGraphType<StringGraphType>>("deviceSerialNumber").Resolve(c => c.Source.DeviceSerialNumber);
            Field<NonNullGraphType<BigintGraphType>>("userID").Resolve(c => c.Source.UserID);
            Field<NonNullGraphType<IntGraphType>>("duration").Resolve(c => c.Source.Duration);
            Field<NonNullGraphType<BigintGraphType>>("timestamp").Resolve(c => c.Source.Timestamp);
            Field<NonNullGraphType<StringGraphType>>("created_at").Resolve(c => c.Source.CreatedAt);
            Field<NonNullGraphType<StringGraphType>>("updated_at").Resolve(c => c.Source.UpdatedAt);
        }
    }

    public class ConsumptionEventMutationResponse : ObjectGraphType<List<ConsumptionEvent>>
    {
        public ConsumptionEventMutationResponse()
        {
            Name = "neb_consumption_event_mutation_response";
            Field<NonNullGraphType<ListGraphType<NonNullGraphType<ConsumptionEventType>>>>("returning").Resolve(c => c.Source);
        }
    }

    public class ConsumptionQuery : ObjectGraphType
    {
        public ConsumptionQuery()
        {
            Name = "query_root";
            Field<NonNullGraphType<ListGraphType<NonNullGraphType<ConsumptionEventType>>>>("neb_consumption_event")
                .Argument<ConsumptionEventBoolExp>("where")
                .Resolve(c =>
                {
                    var store = c.RequestServices.GetRequiredService<ApiStore>();
                    var where = c.GetArgument<Dictionary<string, object>>("where");
                    lock (store.Sync)
                    {
                        return store.ConsumptionEvents.Where(e => Matches(e, where)).OrderBy(e => e.Timestamp).ToList();
                    }
                });
        }

        private static bool Matches(ConsumptionEvent e, Dictionary<string, object> where)
        {
            if (where == null)
            {
                return true;
            }
            foreach (var (field, value) in where)
            {
                if (value == null)
                {
                    continue;
                }
                var ok = field switch
                {
                    "_and" => ((IEnumerable<object>)value).All(w => Matches(e, (Dictionary<string, object>)w)),
                    "deviceSerialNumber" => Compare(e.DeviceSerialNumber, (Dictionary<string, object>)value),
                    "timestamp" => Compare(e.Timestamp, (Dictionary<string, object>)value),
                    "userID" => Compare(e.UserID, (Dictionary<string, object>)value),
                    _ => false
                };
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Applies each operator given (_eq, _gt, _lte); an operator given as null is left out.</summary>
        private static bool Compare<T>(T actual, Dictionary<string, object> operators) where T : IComparable
        {
            foreach (var (op, raw) in operators)
            {
                if (raw == null)
                {
                    continue;
                }
                var order = actual.CompareTo((T)Convert.ChangeType(raw, typeof(T)));
                var ok = op switch
                {
                    "_eq" => order == 0,
                    "_gt" => order > 0,
                    "_lte" => order <= 0,
                    _ => false
                };
                if (!ok)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public class ConsumptionMutation : ObjectGraphType
    {
        public ConsumptionMutation()
        {
            Name = "mutation_root";
            Field<ConsumptionEventMutationResponse>("insert_neb_consumption_event")
                .Argument<NonNullGraphType<ListGraphType<NonNullGraphType<ConsumptionEventInsertInput>>>>("objects")
                .Resolve(c =>
                {
                    var store = c.RequestServices.GetRequiredService<ApiStore>();
                    var objects = c.GetArgument<List<Dictionary<string, object>>>("objects");
                    var now = DateTimeOffset.UtcNow.ToString("o");
                    lock (store.Sync)
                    {
                        var inserted = new List<ConsumptionEvent>();
                        foreach (var o in objects)
                        {
                            var consumptionEvent = new ConsumptionEvent
                            {
                                Id = store.ConsumptionEvents.Count + 1,
                                DeviceSerialNumber = (string)o["deviceSerialNumber"],
                                Duration = Convert.ToInt32(o["duration"]),
                                PodId = o.GetValueOrDefault("podId") as string,
                                Timestamp = Convert.ToInt64(o["timestamp"]),
                                UserID = Convert.ToInt64(o["userID"]),
                                CreatedAt = now,
                                UpdatedAt = now
                            };
                            store.ConsumptionEvents.Add(consumptionEvent);
                            inserted.Add(consumptionEvent);
                        }
                        return inserted;
                    }
                });
        }
    }

    public class ConsumptionSchema : Schema
    {
        public ConsumptionSchema()
        {
            Query = new ConsumptionQuery();
            Mutation = new ConsumptionMutation();
        }
    }
}
