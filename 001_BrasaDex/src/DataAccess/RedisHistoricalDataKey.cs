/*
 * Builds and parses the Redis keys under which historical statistics series are stored. It also
 * maps report field names to those series and to display text. A key has the form
 * ObjectType:HD_name:id, so a queue series looks like Queue:HD_CallsReceived:42. Both constructors
 * enforce that shape and the HD_ prefix, and each fills all four readonly fields. The first group
 * of constants names the report fields a user picks, and the HD_ group names the stored series.
 * The static methods translate report fields into series names and into localized labels.
 */
using System;
using System.Collections.Generic;

namespace BrasaDex.DataAccess
{
    public class RedisHistoricalDataKey
    {
        /// <summary>
        /// Names of this enum are written into keys by ToString and read back by Enum.Parse, so
        /// renaming a member changes every key built for it and makes existing keys fail to parse.
        /// </summary>
        public enum ObjectType { Queue, Agent };

        /// <summary>
        /// Report field names. These are the inputs the three static mapping methods switch on; a
        /// field missing from a method's switch falls to that method's default branch.
        /// </summary>
        public const string TotalCallsReceived = "TotalCallsReceived";
        public const string TotalCallsServiced = "TotalCallsServiced";
        public const string TotalCallsAbandoned = "TotalCallsAbandoned";
        public const string AbandonRate = "AbandonRate";
        public const string TotalCallsExitKey = "TotalCallsExitKey";
        public const string TotalCallsMissed = "TotalCallsMissed";
        public const string TotalCallsTimedOut = "TotalCallsTimedOut";
        public const string TotalCallsNoAgent = "TotalCallsNoAgent";
        public const string TotalTimeServiced = "TotalTimeServiced";
        public const string AverageTimeServiced = "AverageTimeServiced";
        public const string MaximumTimeServiced = "MaximumTimeServiced";
        public const string AverageQueueDepth = "AverageQueueDepth";
        public const string MaximumQueueDepth = "MaximumQueueDepth";
        public const string AverageTimeToAnswer = "AverageTimeToAnswer";
        public const string MaximumTimeToAnswer = "MaximumTimeToAnswer";
        public const string TotalTimeToAnswer = "TotalTimeToAnswer";
        public const string TotalWaitTime = "TotalWaitTime";
        public const string AverageWaitTime = "AverageWaitTime";
        public const string MaximumWaitTime = "MaximumWaitTime";
        public const string TotalAgentLoginTime = "TotalAgentLoginTime";
        public const string TotalAgentServiceTime = "TotalAgentServiceTime";
        public const string AverageWaitUntilAbandon = "AverageWaitUntilAbandon";
        public const string TotalWaitUntilAbandon = "TotalWaitUntilAbandon";
        public const string AverageTimeOfHold = "AverageTimeOfHold";
        public const string MaximumTimeOfHold = "MaximumTimeOfHold";
        public const string TotalTimeOfHold = "TotalTimeOfHold";

        /// <summary>
        /// Names of stored series. Both constructors reject a HistoricalDataName that does not
        /// start with HD_, so any new series name needs that prefix.
        /// </summary>
        public const string HD_CallsReceived = "HD_CallsReceived";
        public const string HD_CallsServiced = "HD_CallsServiced";
        public const string HD_CallsAbandoned = "HD_CallsAbandoned";
        public const string HD_AbandonRate = "HD_AbandonRate";
        public const string HD_CallsExitKey = "HD_CallsExitKey";
        public const string HD_CallsMissed = "HD_CallsMissed";
        public const string HD_CallsTimedOut = "HD_CallsTimedOut";
        public const string HD_CallsNoAgent = "HD_CallsNoAgent";
        public const string HD_TimeServiced = "HD_TimeServiced";
        public const string HD_QueueDepth = "HD_QueueDepth";
        public const string HD_TimeToAnswer = "HD_TimeToAnswer";
        public const string HD_TimeOfHold = "HD_TimeOfHold";
        public const string HD_WaitTime = "HD_WaitTime";
        public const string HD_AgentLoginTime = "HD_AgentLoginTime";
        public const string HD_AgentServiceTime = "HD_AgentServiceTime";
        public const string HD_WaitUntilAbandon = "HD_WaitUntilAbandon";

        public readonly ObjectType TheObjectType;
        public readonly string HistoricalDataName;
        public readonly long ObjectID;
        /// <summary>
        /// Whole key text, either as passed to the string constructor or as built by the other one,
        /// e.g. Queue:HD_QueueDepth:3.
        /// </summary>
        public readonly string RedisKey;

        /// <summary>
        /// Parses an existing key. The text must split on ':' into exactly three parts, so a type
        /// or name containing a colon is rejected.
        /// </summary>
        public RedisHistoricalDataKey(string redisKey)
        {
            RedisKey = redisKey;

            var parts = RedisKey.Split(':');
            if (parts.Length != 3) throw new Exception("RedisKey construction error!");

            // Enum.Parse is case-sensitive here and throws ArgumentException for an unknown name;
            // it also accepts a numeric string, so 1:HD_WaitTime:5 parses as Agent while RedisKey
            // keeps the text 1:HD_WaitTime:5.
            TheObjectType = (ObjectType)Enum.Parse(typeof(ObjectType), parts[0]);
            HistoricalDataName = parts[1];
            // Checked after the type is parsed, so a key with both a bad type and a bad name
            // reports the type error.
            if (!HistoricalDataName.StartsWith("HD_")) throw new Exception("Bad HistoricalDataName");
            // Int64.Parse throws FormatException for a non-numeric id and OverflowException beyond
            // the long range; a negative id such as -1 is accepted.
            ObjectID = Int64.Parse(parts[2]);
        }

        /// <summary>
        /// Builds a key from its parts; (Agent, HD_AgentLoginTime, 7) gives
        /// Agent:HD_AgentLoginTime:7, which the string constructor parses back to the same three
        /// values.
        /// </summary>
        public RedisHistoricalDataKey(ObjectType objectType, string historicalDataName, long objectID)
        {
            TheObjectType = objectType;
            HistoricalDataName = historicalDataName;
            ObjectID = objectID;

            // The prefix check runs before the key is assembled, so no key is ever formed from a
            // bad name; a null name throws NullReferenceException here.
            if (!HistoricalDataName.StartsWith("HD_")) throw new Exception("Bad HistoricalDataName");

            // The ':' separator must match the split in the string constructor for keys to
            // round-trip.
            RedisKey = TheObjectType.ToString() + ":" + HistoricalDataName + ":" + ObjectID;
        }

        /// <summary>
        /// Lists the stored series a report field is built from, in a fixed order. Totals,
        /// maximums, counts and AverageQueueDepth give one entry. AbandonRate and the other
        /// averages add a count series after the value series, e.g. AverageTimeToAnswer gives
        /// [HD_TimeToAnswer, HD_CallsServiced].
        /// </summary>
        public static IEnumerable<string> HistoricalFieldToDataKeys(string historicalFieldName)
        {
            var dataKeys = new List<string>();
            switch (historicalFieldName)
            {
                case TotalCallsReceived:
                    dataKeys.Add(HD_CallsReceived);
                    break;

                case TotalCallsServiced:
                    dataKeys.Add(HD_CallsServiced);
                    break;

                case TotalCallsTimedOut:
                    dataKeys.Add(HD_CallsTimedOut);
                    break;

                case TotalCallsExitKey:
                    dataKeys.Add(HD_CallsExitKey);
                    break;

                case TotalCallsMissed:
                    dataKeys.Add(HD_CallsMissed);
                    break;

                case TotalCallsNoAgent:
                    dataKeys.Add(HD_CallsNoAgent);
                    break;

                case TotalCallsAbandoned:
                    dataKeys.Add(HD_CallsAbandoned);
                    break;

                // Order is abandoned count first, received count second.
                case AbandonRate:
                    dataKeys.Add(HD_CallsAbandoned);
                    dataKeys.Add(HD_CallsReceived);
                    break;

                case AverageQueueDepth:
                case MaximumQueueDepth:
                    dataKeys.Add(HD_QueueDepth);
                    break;
                
                case MaximumTimeServiced:
                case TotalTimeServiced:
                    dataKeys.Add(HD_TimeServiced);
                    break;

                // The averages of serviced time, time to answer, wait time and hold time all pair
                // their series with HD_CallsServiced.
                case AverageTimeServiced:
                    dataKeys.Add(HD_TimeServiced);
                    dataKeys.Add(HD_CallsServiced);
                    break;

                case MaximumTimeToAnswer:
                case TotalTimeToAnswer:
                    dataKeys.Add(HD_TimeToAnswer);
                    break;

                case AverageTimeToAnswer:
                    dataKeys.Add(HD_TimeToAnswer);
                    dataKeys.Add(HD_CallsServiced);
                    break;

                case MaximumWaitTime:
                case TotalWaitTime:
                    dataKeys.Add(HD_WaitTime);
                    break;

                case AverageWaitTime:
                    dataKeys.Add(HD_WaitTime);
                    dataKeys.Add(HD_CallsServiced);
                    break;

                case MaximumTimeOfHold:
                case TotalTimeOfHold:
                    dataKeys.Add(HD_TimeOfHold);
                    break;

                case AverageTimeOfHold:
                    dataKeys.Add(HD_TimeOfHold);
                    dataKeys.Add(HD_CallsServiced);
                    break;

                case TotalAgentLoginTime:
                    dataKeys.Add(HD_AgentLoginTime);
                    break;

                case TotalAgentServiceTime:
                    dataKeys.Add(HD_AgentServiceTime);
                    break;

                // Paired with the abandoned count rather than the serviced count used by the other
                // averages.
                case AverageWaitUntilAbandon:
                    dataKeys.Add(HD_WaitUntilAbandon);
                    dataKeys.Add(HD_CallsAbandoned);
                    break;

                case TotalWaitUntilAbandon:
                    dataKeys.Add(HD_WaitUntilAbandon);
                    break;
                
                default:
                    // An unknown field yields a one-element list holding null, not an empty list,
                    // so callers see Count 1 and have to test the element itself.
                    dataKeys.Add( null );
                    break;
            }
            return dataKeys;
        }

        /// <summary>
        /// Returns the single series behind a field, or null. Only fields resting on one series are
        /// listed; every Average field and AbandonRate fall to default here, and only
        /// HistoricalFieldToDataKeys maps them.
        /// </summary>
        public static string HistoricalFieldToDataKey(string historicalFieldName)
        {
            string retVal;

            switch (historicalFieldName)
            {
                case TotalCallsReceived:
                    retVal = HD_CallsReceived;
                    break;

                case TotalCallsServiced:
                    retVal = HD_CallsServiced;
                    break;

                case TotalCallsTimedOut:
                    retVal = HD_CallsTimedOut;
                    break;

                case TotalCallsExitKey:
                    retVal = HD_CallsExitKey;
                    break;

                case TotalCallsMissed:
                    retVal = HD_CallsMissed;
                    break;

                case TotalCallsNoAgent:
                    retVal = HD_CallsNoAgent;
                    break;

                case TotalCallsAbandoned:
                    retVal = HD_CallsAbandoned;
                    break;

                // Only the maximum depth is listed; AverageQueueDepth returns null from this
                // method.
                case MaximumQueueDepth:
                    retVal = HD_QueueDepth;
                    break;

                // Maximum and Total variants share one series, so the return value alone does not
                // show which field was asked for.
                case MaximumTimeServiced:
                case TotalTimeServiced:
                    retVal = HD_TimeServiced;
                    break;

                case MaximumTimeToAnswer:
                case TotalTimeToAnswer:
                    retVal = HD_TimeToAnswer;
                    break;

                case MaximumWaitTime:
                case TotalWaitTime:
                    retVal = HD_WaitTime;
                    break;

                case MaximumTimeOfHold:
                case TotalTimeOfHold:
                    retVal = HD_TimeOfHold;
                    break;

                case TotalAgentLoginTime:
                    retVal = HD_AgentLoginTime;
                    break;

                case TotalAgentServiceTime:
                    retVal = HD_AgentServiceTime;
                    break;

                case TotalWaitUntilAbandon:
                    retVal = HD_WaitUntilAbandon;
                    break;

                default:
                    retVal = null;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Maps a report field to its localized label from the Resources class; any other value,
        /// including null or an HD_ series name, returns the Error label.
        /// </summary>
        public static string HistoricalFieldToDisplayString(string historicalField)
        {
            switch (historicalField)
            {
                case RedisHistoricalDataKey.TotalCallsReceived:
                    return Resources.Resources.Total_Calls_Received;
                case RedisHistoricalDataKey.TotalCallsServiced:
                    return Resources.Resources.Total_Calls_Serviced;
                case RedisHistoricalDataKey.TotalCallsAbandoned:
                    return Resources.Resources.Total_Calls_Abandoned;
                case RedisHistoricalDataKey.AbandonRate:
                    return Resources.Resources.Abandon_Rate;
                case RedisHistoricalDataKey.TotalCallsExitKey:
                    return Resources.Resources.Total_Calls_Exit_Key;
                case RedisHistoricalDataKey.TotalCallsMissed:
                    return Resources.Resources.Total_Calls_Missed;
                case RedisHistoricalDataKey.TotalCallsTimedOut:
                    return Resources.Resources.Total_Calls_Timed_Out;
                case RedisHistoricalDataKey.TotalCallsNoAgent:
                    return Resources.Resources.Total_Calls_No_Agent;
                case RedisHistoricalDataKey.TotalTimeServiced:
                    return Resources.Resources.Total_Time_Serviced;
                case RedisHistoricalDataKey.AverageTimeServiced:
                    return Resources.Resources.Average_Time_Serviced;
                case RedisHistoricalDataKey.MaximumTimeServiced:
                    return Resources.Resources.Maximum_Time_Serviced;
                case RedisHistoricalDataKey.AverageQueueDepth:
                    return Resources.Resources.Average_Queue_Depth;
                case RedisHistoricalDataKey.MaximumQueueDepth:
                    return Resources.Resources.Maximum_Queue_Depth;
                case RedisHistoricalDataKey.AverageTimeToAnswer:
                    return Resources.Resources.Average_Time_To_Answer;
                case RedisHistoricalDataKey.MaximumTimeToAnswer:
                    return Resources.Resources.Maximum_Time_To_Answer;
                case RedisHistoricalDataKey.TotalTimeToAnswer:
                    return Resources.Resources.Total_Time_To_Answer;
                case RedisHistoricalDataKey.TotalWaitTime:
                    return Resources.Resources.Total_Wait_Time;
                case RedisHistoricalDataKey.AverageWaitTime:
                    return Resources.Resources.Average_Wait_Time;
                case RedisHistoricalDataKey.MaximumWaitTime:
                    return Resources.Resources.Maximum_Wait_Time;
                case RedisHistoricalDataKey.TotalAgentLoginTime:
                    return Resources.Resources.Total_Agent_Login_Time;
                case RedisHistoricalDataKey.TotalAgentServiceTime:
                    return Resources.Resources.Total_Agent_Service_Time;
                case RedisHistoricalDataKey.AverageWaitUntilAbandon:
                    return Resources.Resources.Average_Wait_Until_Abandon;
                case RedisHistoricalDataKey.TotalWaitUntilAbandon:
                    return Resources.Resources.Total_Wait_Until_Abandon;
                case RedisHistoricalDataKey.AverageTimeOfHold:
                    return Resources.Resources.Average_Time_Of_Hold;
                case RedisHistoricalDataKey.MaximumTimeOfHold:
                    return Resources.Resources.Maximum_Time_Of_Hold;
                case RedisHistoricalDataKey.TotalTimeOfHold:
                    return Resources.Resources.Total_Time_Of_Hold;

                default:
                    return Resources.Resources.Error;
            }
        }
    }
}
