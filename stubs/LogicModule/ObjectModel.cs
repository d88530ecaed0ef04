// Stand-in of the logic engine's LogicModule SDK (LogicModule.ObjectModel), with only the members
// that the node calls. The real SDK ships with the engine, which is not on these machines.
using System;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public sealed class SchedulerToken
    {
    }

    public interface ISchedulerService
    {
        SchedulerToken InvokeIn(TimeSpan delay, Action action);
        void Remove(SchedulerToken token);
    }

    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        public virtual void Startup()
        {
        }

        public abstract void Execute();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool IsDefaultShown { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OutputAttribute : Attribute
    {
    }
}

namespace LogicModule.Nodes.Helpers
{
    public static class ObjectExtensions
    {
        public static void ThrowIfNull<T>(this T value, string name) where T : class
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }
}
