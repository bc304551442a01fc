/*
 * Describes one remote action: a Text id, a sequence of triggers, an optional condition loop
 * config, a condition and a sequence of steps. Condition is a plain struct, not a nullable one, so
 * every action carries one, possibly with all seven of its parts null. Every argument is passed
 * through Arg.IsValid and then all five go to Validate before anything is stored. Modify methods
 * rebuild through the constructor, so every change is checked again.
 */
using JetBrains.Annotations;
using TalteNo.Core;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Remote
{
    public struct AppRemoteActionInfo : IValidatedStruct
    {
        [CanBeNull]
        public static string Validate([NotNull] Text id, [NotNull] ImmutableArray<AppRemoteActionTriggerInfo> triggers, [CanBeNull] AppRemoteActionConditionLoopConfig? conditionLoopConfig, AppRemoteActionConditionInfo condition, [NotNull] ImmutableArray<AppRemoteActionStepInfo> steps)
        {
            return null;
        }

        [NotNull]
        public Text Id { get; }

        [NotNull]
        public ImmutableArray<AppRemoteActionTriggerInfo> Triggers { get; }

        [CanBeNull]
        public AppRemoteActionConditionLoopConfig? ConditionLoopConfig { get; }

        /// <summary>
        /// Has no nullness attribute because a non-nullable struct cannot be null. Passing default
        /// here gives a condition whose IsValid is false, and that value still goes to Arg.IsValid
        /// like the other arguments.
        /// </summary>
        public AppRemoteActionConditionInfo Condition { get; }

        [NotNull]
        public ImmutableArray<AppRemoteActionStepInfo> Steps { get; }

        /// <summary>
        /// Set only after all five properties are stored. A default(AppRemoteActionInfo) reports
        /// false.
        /// </summary>
        public bool IsValid { get; }

		/// <summary>
		/// The checks run in parameter order and finish with Validate on the whole set. The
		/// properties are assigned only after every check has returned and Validate has yielded
		/// null.
		/// </summary>
		public AppRemoteActionInfo([NotNull] Text id, [NotNull] ImmutableArray<AppRemoteActionTriggerInfo> triggers, [CanBeNull] AppRemoteActionConditionLoopConfig? conditionLoopConfig, AppRemoteActionConditionInfo condition, [NotNull] ImmutableArray<AppRemoteActionStepInfo> steps)
        {
            Arg.IsValid(id, nameof(id));
            Arg.IsValid(triggers, nameof(triggers));
            Arg.IsValid(conditionLoopConfig, nameof(conditionLoopConfig));
            Arg.IsValid(condition, nameof(condition));
            Arg.IsValid(steps, nameof(steps));

            string validationError = Validate(id, triggers, conditionLoopConfig, condition, steps);

            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

			Id = id;
            Triggers = triggers;
            ConditionLoopConfig = conditionLoopConfig;
            Condition = condition;
            Steps = steps;
            IsValid = true;
        }

        [NotNull]
        public AppRemoteActionInfo ModifyId([NotNull] Text newId)
        {
            return new AppRemoteActionInfo(newId, Triggers, ConditionLoopConfig, Condition, Steps);
        }

        [NotNull]
        public AppRemoteActionInfo ModifyTriggers([NotNull] ImmutableArray<AppRemoteActionTriggerInfo> newTriggers)
        {
            return new AppRemoteActionInfo(Id, newTriggers, ConditionLoopConfig, Condition, Steps);
        }

        /// <summary>
        /// Passing null removes the loop config. The other four values are carried over unchanged
        /// into the new instance.
        /// </summary>
        [NotNull]
        public AppRemoteActionInfo ModifyConditionLoopConfig([CanBeNull] AppRemoteActionConditionLoopConfig? newConditionLoopConfig)
        {
            return new AppRemoteActionInfo(Id, Triggers, newConditionLoopConfig, Condition, Steps);
        }

        [NotNull]
        public AppRemoteActionInfo ModifyCondition(AppRemoteActionConditionInfo newCondition)
        {
            return new AppRemoteActionInfo(Id, Triggers, ConditionLoopConfig, newCondition, Steps);
        }

        [NotNull]
        public AppRemoteActionInfo ModifySteps([NotNull] ImmutableArray<AppRemoteActionStepInfo> newSteps)
        {
            return new AppRemoteActionInfo(Id, Triggers, ConditionLoopConfig, Condition, newSteps);
        }

        /// <summary>
        /// A null ConditionLoopConfig interpolates as empty text. Triggers and Steps print through
        /// their own ToString.
        /// </summary>
        public override string ToString()
        {
            return "{" +
                $"\"Id\" = {Id}, \"Triggers\" = {Triggers}, \"ConditionLoopConfig\" = {ConditionLoopConfig}, \"Condition\" = {Condition}, \"Steps\" = {Steps}" +
                "}";
        }
    }
}
