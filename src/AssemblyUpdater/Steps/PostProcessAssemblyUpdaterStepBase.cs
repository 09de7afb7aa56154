/*
 * Lets update steps queue actions while visiting and run them later, in queue order, when
 * PostProcess is called.
 */
using System;
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;

namespace AssemblyUpdater.Steps
{
    public class PostProcessAssemblyUpdaterStepBase : AssemblyUpdaterStepBase, IPostProcessAssemblyUpdaterStep
    {
    	protected IList<Action> PostProcessors
		{
			get { return postProcessors; }
		}

    	private IList<Action> postProcessors = new List<Action>();
        public void PostProcess()
        {
        	foreach (var action in PostProcessors)
        		action();
        }
    }
}
