/*
 * Declares the IoC module for the reports data-access assembly, identifying it by assembly name
 * and adding no registrations of its own.
 */
using System.Collections.Generic;
using NorveVia.UI.Framework.IoC.Modularity;
using NorveVia.UI.Framework.IoC.Modularity.Descriptors;

namespace evvivo.draveza.ui.reports.dataaccess.IoC;

public sealed class Module : global::NorveVia.UI.Framework.IoC.Modularity.Module
{
	public override string AssemblyName => "evvivo.draveza.ui.reports.dataaccess";

	protected override void FillRegistrations(IList<BaseRegistrationDescriptor> registrations)
	{
	}
}
