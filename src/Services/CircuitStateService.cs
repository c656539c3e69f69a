/*
 * Raises CircuitOpened or CircuitClosed when Blazor reports a circuit opening or closing.
 * Subscribers run synchronously before the already-completed task returns.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace BraleZo.Siteweb.Services
{
	public class CircuitStateService : CircuitHandler
	{
		public event Action? CircuitOpened;
		public event Action? CircuitClosed;

		public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
		{
			CircuitOpened?.Invoke();
			return Task.CompletedTask;
		}

		public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
		{
			CircuitClosed?.Invoke();
			return Task.CompletedTask;
		}
	}
}
