/*
 * Positional record pairing a port and token with DoH policies. Its equality compares the Policies
 * list by reference, not by content.
 */
using GalvaRia.Model.Events.Network;

namespace GalvaRia.Model.Gms;

public sealed record HdpHttpEmergencyRoute(
	int Port,
	string Token,
	IReadOnlyList<WebViewDohPolicyReceivedEvent> Policies);
