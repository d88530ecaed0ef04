// Stand-in of the logic engine's host services: the node context that the engine hands to a node,
// and the type and scheduler services that it gives out. The engine is not on these machines.
using System;
using System.Collections.Generic;
using System.Threading;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.Hosting
{
    public sealed class NodeContext : INodeContext
    {
        private readonly TypeService typeService = new TypeService();
        private readonly SchedulerService schedulerService = new SchedulerService();

        public T GetService<T>()
        {
            if (typeService is T type)
                return type;
            if (schedulerService is T scheduler)
                return scheduler;
            throw new NotSupportedException(typeof(T).Name);
        }
    }

    public sealed class TypeService : ITypeService
    {
        public StringValueObject CreateString(string type, string name, string defaultValue = null)
        {
            return new StringValueObject(name, defaultValue);
        }

        public IntValueObject CreateInt(string type, string name, int? defaultValue = null)
        {
            return new IntValueObject(name, defaultValue);
        }

        public BoolValueObject CreateBool(string type, string name, bool? defaultValue = null)
        {
            return new BoolValueObject(name, defaultValue);
        }

        public DoubleValueObject CreateDouble(string type, string name, double? defaultValue = null)
        {
            return new DoubleValueObject(name, defaultValue);
        }

        public EnumValueObject CreateEnum(string type, string name, string[] allowedValues, string defaultValue)
        {
            return new EnumValueObject(name, defaultValue);
        }

        public AnyValueObject CreateAny(string type, string name)
        {
            return new AnyValueObject(name);
        }

        public IValueObject CreateValueObject(string portType, string name, object defaultValue = null)
        {
            switch (portType)
            {
                case "BOOL": return new BoolValueObject(name, defaultValue);
                case "BYTE": return new ByteValueObject(name, defaultValue);
                case "INTEGER": return new IntValueObject(name, defaultValue);
                case "FLOAT": return new DoubleValueObject(name, defaultValue);
                case "STRING": return new StringValueObject(name, defaultValue);
                case "ANY": return new AnyValueObject(name, defaultValue);
            }
            throw new ArgumentException("Unknown port type " + portType, nameof(portType));
        }
    }

    /// <summary>
    /// Runs each action once after its delay on a timer thread; Remove cancels one still pending.
    /// </summary>
    public sealed class SchedulerService : ISchedulerService
    {
        private readonly Dictionary<SchedulerToken, Timer> pending = new Dictionary<SchedulerToken, Timer>();

        public SchedulerToken InvokeIn(TimeSpan delay, Action action)
        {
            var token = new SchedulerToken();
            var timer = new Timer(_ => { if (Take(token)) action(); });
            lock (pending)
            {
                pending[token] = timer;
            }
            timer.Change(delay, Timeout.InfiniteTimeSpan);
            return token;
        }

        public void Remove(SchedulerToken token)
        {
            Take(token);
        }

        private bool Take(SchedulerToken token)
        {
            Timer timer;
            lock (pending)
            {
                if (token == null || !pending.Remove(token, out timer))
                    return false;
            }
            timer.Dispose();
            return true;
        }
    }
}
