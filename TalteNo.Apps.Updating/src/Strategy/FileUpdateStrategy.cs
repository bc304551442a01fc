/*
 * Combines a file's data plan and patches plan, either of which may be absent, into one immutable
 * value. Both implicit conversions wrap a single plan and leave the other null, so either plan
 * type can be passed where a FileUpdateStrategy is expected. Path reads through to whichever plan
 * is present, and the Modify methods rebuild through the checked constructor.
 */
using JetBrains.Annotations;
using TalteNo.Core.CSharp;

namespace TalteNo.Apps.Updating.Strategy
{
    public struct FileUpdateStrategy : IValidatedStruct
    {
        public AppPath Path
        {
            get
            {
                if (DataStrategy != null)
                {
                    return DataStrategy.Value.Path;
                }
                
                if (PatchesStrategy != null)
                {
                    return PatchesStrategy.Value.Path;
                }
                
                throw new UnpredictedCondition("Invalid values");
            }
        }
        
        [CanBeNull]
        public FileUpdateDataStrategy? DataStrategy { get; }
        
        [CanBeNull]
        public FileUpdatePatchesStrategy? PatchesStrategy { get; }
        public bool IsValid { get; }
        
        [CanBeNull]
        public static string Validate(FileUpdateDataStrategy? dataStrategy, FileUpdatePatchesStrategy? patchesStrategy)
        {
            return null;
        }

        public FileUpdateStrategy(FileUpdateDataStrategy? dataStrategy, FileUpdatePatchesStrategy? patchesStrategy) : this()
        {
            Arg.IsValid(dataStrategy, nameof(dataStrategy));
            Arg.IsValid(patchesStrategy, nameof(patchesStrategy));
            
            string validationError = Validate(dataStrategy, patchesStrategy);
            if (validationError != null)
            {
                throw new ValidationFailed(validationError);
            }

            DataStrategy = dataStrategy;
            PatchesStrategy = patchesStrategy;
            IsValid = true;
        }
        
        public FileUpdateStrategy ModifyDataStrategy(FileUpdateDataStrategy? newDataStrategy)
        {
            return new FileUpdateStrategy(newDataStrategy, PatchesStrategy);
        }

        public FileUpdateStrategy ModifyPatchesStrategy(FileUpdatePatchesStrategy? newPatchesStrategy)
        {
            return new FileUpdateStrategy(DataStrategy, newPatchesStrategy);
        }

        public override string ToString()
        {
            // Interpolation formats an absent plan as an empty string, giving e.g. {"DataStrategy"
            // = , "PatchesStrategy" = {...}}.
            return "{" + $"\"DataStrategy\" = {DataStrategy}, \"PatchesStrategy\" = {PatchesStrategy}" + "}";
        }
        
        public static implicit operator FileUpdateStrategy(FileUpdatePatchesStrategy value)
        {
            return new FileUpdateStrategy(null, value);
        }
        
        public static implicit operator FileUpdateStrategy(FileUpdateDataStrategy value)
        {
            return new FileUpdateStrategy(value, null);
        }
    }
}
