// Stand-in for System.Activities, the workflow runtime of the build controller, which no
// registry here serves: only the members the activities and their host call. An activity runs to
// its end on the caller's thread.
using System;

namespace System.Activities
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public class InArgument<T>
    {
        internal readonly T Value;

        public InArgument(T value)
        {
            Value = value;
        }

        public static implicit operator InArgument<T>(T value)
        {
            return new InArgument<T>(value);
        }
    }

    public sealed class CodeActivityContext
    {
        /// <summary>
        /// An argument that was never set gives default(T).
        /// </summary>
        public T GetValue<T>(InArgument<T> argument)
        {
            return argument == null ? default(T) : argument.Value;
        }
    }

    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run()
        {
            Execute(new CodeActivityContext());
        }
    }

    public class WorkflowApplicationCompletedEventArgs
    {
        public Exception TerminationException { get; internal set; }
    }

    public class WorkflowApplication
    {
        private readonly CodeActivity activity;

        public WorkflowApplication(CodeActivity activity)
        {
            this.activity = activity;
        }

        public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }

        /// <summary>
        /// Runs the activity to its end, then calls Completed with the exception it threw, if any.
        /// </summary>
        public void Run()
        {
            var completed = new WorkflowApplicationCompletedEventArgs();
            try
            {
                activity.Run();
            }
            catch (Exception ex)
            {
                completed.TerminationException = ex;
            }
            if (Completed != null)
            {
                Completed(completed);
            }
        }
    }
}
