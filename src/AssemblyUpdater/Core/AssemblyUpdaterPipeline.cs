using System.Collections.Generic;
using System.Linq;
using AssemblyUpdater.Steps;

namespace AssemblyUpdater.Core
{
    /// <summary>
    /// Steps run in insertion order, and the order matters as the constructor comments state.
    /// </summary>
    public class AssemblyUpdaterPipeline
    {
        private IList<IAssemblyUpdaterStep> steps = new List<IAssemblyUpdaterStep>();

        public AssemblyUpdaterPipeline()
        {
            Add(new MemberReferenceReplacer()); // MUST be the 1st step as it assumes that all updates to member reference happened
            Add(new MethodRetargeter()); // must come after MemberReferenceReplacer because it runs verification on the update written there
            Add(new ReplacePropertyGetWithGenericMethod());
            Add(new CamelCasePropertyName());
            Add(new StringBasedMethodReplacer());
            Add(new TypeReferenceUpdater());
            Add(new MemberReferenceRemover()); // MemberReferenceRemover must come after TypeReferenceUpdater (otherwise field/property are being removed before we know for sure that the values are literals/constants)
            Add(new ImplicitlyConvertibleMemberTypeChange());
            Add(new MethodSignatureChanger()); // MethodSignatureChanger must come after MemberReferenceRemover (otherwise we might change signature on methods that are later on removed)
        }

        public IEnumerable<IAssemblyUpdaterStep> Steps
        {
            get { return steps; }
        }

        public void Run(AssemblyUpdaterContext context)
        {
            foreach (var step in Steps)
            {
                context.Listener.Log(APIUpdater.Framework.Log.LogLevel.Info, "Applying step {0}", step);
                step.Apply(context);
                // Cancelling stops the remaining steps and also skips all post-processing.
                if (context.Cancel)
                {
                    context.Listener.Log(APIUpdater.Framework.Log.LogLevel.Notice, "Processing cancelled by {0}", step);
                    return;
                }
            }

            // Post-processing runs only after every step has been applied.
            foreach (var postProcessingStep in Steps.OfType<IPostProcessAssemblyUpdaterStep>())
            {
                postProcessingStep.PostProcess();
            }
        }

        public AssemblyUpdaterPipeline Add(IAssemblyUpdaterStep step)
        {
            // Keeps an UpdateAssemblyReference step last. Adding B to [A, U] gives [A, B, U].
            var insertionIndex = FixInsertionIndex(step);

            steps.Insert(insertionIndex, step);
            return this;
        }

        /// <summary>
        /// Also removes the constructor's default steps, leaving an empty pipeline to be built with
        /// Add.
        /// </summary>
        public void Reset()
        {
            steps.Clear();
        }

        private int FixInsertionIndex(IAssemblyUpdaterStep step)
        {
            if (steps.Count == 0)
                return 0;

            
            var index = steps.Count;
            var lastValidIndex = steps.Count - 1;
            if (WouldMoveStepFromLastIntoMiddleOfPipeline<UpdateAssemblyReference>(lastValidIndex, index))
            {
                return lastValidIndex;
            }
            return index;
        }

        private bool WouldMoveStepFromLastIntoMiddleOfPipeline<T>(int lastValidIndex, int index)
        {
            return steps[lastValidIndex] is T && index > lastValidIndex;
        }
    }
}
