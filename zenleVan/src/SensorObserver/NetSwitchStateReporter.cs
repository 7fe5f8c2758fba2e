/*
 * Watches State updates for one network switch, identified by _instName, and turns the health of
 * its physical NICs into switch-level events for a front end. OnNext picks the sensor map stored
 * under the switch type's name, splits each host:nic key, and groups NICs by host into up and down
 * sets. StateUtil.CheckResolveCondition compares these sets with the previous up set and the last
 * posted state to decide on a restore event; otherwise any down NIC raises a down event.
 * _globalState and _upState carry the result from one update to the next.
 */
using System;
using System.Collections.Generic;
using ixtaNex;
using ixtaNex.FrontEnds;

namespace zenleVan.SensorObserver
{
	class NetSwitchStateReporter : IObserver<State>
	{
		private const string TID = "DVS";
		private readonly string _instName;
		/// <summary>
		/// Per-host NIC names that were up in the previous update; replaced after every processed
		/// update, even when posting fails.
		/// </summary>
		private Dictionary<string, HashSet<string>> _upState;
		/// <summary>
		/// Last state an event was posted for; it holds the enum's default value until the first
		/// event.
		/// </summary>
		private HealthState _globalState;
		private IDisposable _unsubscriber;
		private string _ownerObject;
		private netType _netType;

		public NetSwitchStateReporter(string name, string ownerObject, netType netType)
		{

			_instName = name;
			_ownerObject = ownerObject;
			_netType = netType;
		}

		public virtual void Subscribe(IObservable<State> provider)
		{
			try
			{
				if (provider != null)
					_unsubscriber = provider.Subscribe(this);

				NTrace.post(NTrace.SeverityLevel.info, TID, "Subscribe for " + _instName + " completed");
			}
			catch (Exception e)
			{
				NTrace.post(NTrace.SeverityLevel.error, TID, $"Subscribe failed, {e}");
			}
		}

		public void OnCompleted()
		{
			try
			{
				NTrace.post(NTrace.SeverityLevel.info, TID, "StateReporter for " + _instName + " unsubscribe");
				Unsubscribe();
			}
			catch (Exception e)
			{
				NTrace.post(NTrace.SeverityLevel.error, TID, $"OnCompleted failed, {e}");
			}
		}

		public virtual void Unsubscribe()
		{
			// Holds whatever the provider returned from Subscribe. It is unset if Subscribe was
			// given a null provider, and OnCompleted logs any exception thrown here.
			_unsubscriber.Dispose();
		}

		public void OnError(Exception error)
		{
		}

		public void OnNext(State value)
		{
			var newDownState = new Dictionary<string, HashSet<string>>();
			var newUpState = new Dictionary<string, HashSet<string>>();

			if (value != null)
			{
				// Updates whose _id differs from this reporter's name are ignored.
				if (_instName == value._id)
				{
					Dictionary<string, HealthState> downKeysSensors;
					if (value.GetSensorsStateStorage.TryGetValue(_netType.ToString(), out downKeysSensors))
					{
						try
						{
							ProcessNicsState(newUpState, newDownState, downKeysSensors);
							// A restore is checked before a down event, so a single update raises
							// at most one event. With no restore and no down NICs, nothing is
							// posted and _globalState is unchanged.
							if (StateUtil.CheckResolveCondition(_globalState, newUpState, newDownState, _upState))
							{
								PostEvent(string.Join("\r\n", ParseMessage(newUpState)), value._FrontEnd, HealthState.up);
								_globalState = HealthState.up;
							}
							else if (newDownState.Count > 0)
							{
								PostEvent(string.Join("\r\n", ParseMessage(newDownState)), value._FrontEnd, HealthState.down);
								_globalState = HealthState.down;
							}
						}
						catch (Exception e)
						{
							NTrace.post(NTrace.SeverityLevel.error, TID, "DvsStateReporter.OnNext error [" + _instName + "], " + e.Message);
						}
						finally
						{
							_upState = newUpState;
						}
					}
					else if (_globalState == default(HealthState) || _globalState == HealthState.down || _globalState == HealthState.up)
					{
						PostEvent(string.Empty, value._FrontEnd, HealthState.notassigned);
						_globalState = HealthState.notassigned;
					}
				}
			}
		}

		private void ProcessNicsState(Dictionary<string, HashSet<string>> newUpState, Dictionary<string, HashSet<string>> newDownState, Dictionary<string, HealthState> healthState)
		{
			foreach (var nic in healthState.Keys)
			{
				try
				{
					string hostName, nicName;
					// Keys that do not parse are skipped, and NICs in any state other than up or
					// down are left out of both maps.
					if (ParseNicId(nic, out hostName, out nicName))
					{
						if (healthState[nic] == HealthState.up)
						{
							AddHostsNic(newUpState, nicName, hostName);
						}
						else if (healthState[nic] == HealthState.down)
						{
							AddHostsNic(newDownState, nicName, hostName);
						}
					}
				}
				catch (Exception e)
				{
					NTrace.post(NTrace.SeverityLevel.error, TID, $"ProcessNicsState error [{nic}]: {e}");
				}
			}
		}

		private static void AddHostsNic(Dictionary<string, HashSet<string>> newState, string nic, string host)
		{
			HashSet<string> set;
			if (newState.TryGetValue(host, out set))
			{
				set.Add(nic);
				return;
			}
			set = new HashSet<string>() { nic };
			newState.Add(host, set);
		}

		private bool ParseNicId(string nicId, out string hostName, out string nicName)
		{
			hostName = "";
			nicName = "";

			// Splits at the first colon: h1:nic0 gives host h1 and NIC nic0, and a:b:c gives host
			// a and NIC b:c. A key without a colon returns false with both outputs empty.
			if (!string.IsNullOrEmpty(nicId) && nicId.Contains(":"))
			{
				hostName = nicId.Substring(0, nicId.IndexOf(":", StringComparison.InvariantCultureIgnoreCase));
				nicName = nicId.Substring(nicId.IndexOf(":", StringComparison.InvariantCultureIgnoreCase) + 1);
				return true;
			}

			return false;
		}

		private HashSet<string> ParseMessage(Dictionary<string, HashSet<string>> dict)
		{
			var strs = new HashSet<string>();
			foreach (var host in dict.Keys)
			{
				string text;
				switch (_netType)
				{
					case netType.DVS:
						// For DVS each NIC becomes its own line prefixed by its host: host h1 with
						// nic0 and nic1 gives h1 (nic0), then h1 (nic1), in set order. Other types
						// list the host's NICs comma-separated without the host name. Identical
						// lines collapse in the returned set.
						text = host + " (" + string.Join(")\n\r" + host + " (", dict[host]) + ")";
						break;
					default:
						text = string.Join(",", dict[host]);
						break;
				}
				strs.Add(text);
			}
			return strs;
		}

		private void PostEvent(string text, BaseFE frontEnd, HealthState state)
		{
			if (frontEnd == null)
			{
				NTrace.post(NTrace.SeverityLevel.info, TID, "PostEvent: generating events skip, frontEnd is null");
				return;
			}
			VirtualCenterEvent add = new VirtualCenterEvent();
			// Only DVS and VSW build a filled event; for any other type the default-constructed
			// event is sent as it is.
			switch (_netType)
			{
				case netType.DVS:
					add = MakeDvsStateEvent(text, state);
					break;
				case netType.VSW:
					add = MakeVSwitchStateEvent(text, state);
					break;
			}
			frontEnd.externalEventVC(add);
		}

		private VirtualCenterEvent MakeDvsStateEvent(string text, HealthState state)
		{
			var dcvName = _instName;
			if (!string.IsNullOrEmpty(_instName) && _instName.Contains(":"))
			{
				// Takes the part after the first colon, so dc1:dvsA gives dvsA; a name without a
				// colon is used whole.
				dcvName = _instName.Substring(_instName.IndexOf(":") + 1, _instName.Length - _instName.IndexOf(":") - 1);
			}
			VirtualCenterEvent virtualCenterEvent = new VirtualCenterEvent()
			{
				hostName = _instName,
				severity = "normal",
				group = "ESXHostNetwork"
			};
			switch (state)
			{
				case HealthState.down:
					virtualCenterEvent.eventId = "SV133";
					virtualCenterEvent.eventMsg = $"Network connectivity issue for distributed virtual switch {dcvName} in Datacenter {_ownerObject}. \r\nThe following host physical network links are down - \r\nHostname (nic name) \r\n{text}";
					virtualCenterEvent.severity = "error";
					break;
				case HealthState.up:
					virtualCenterEvent.eventId = "SV132";
					virtualCenterEvent.eventMsg = $"Network connection to Distributed Virtual Switch {_instName} in Datacenter {_ownerObject} has been restored.";
					break;
				case HealthState.notassigned:
					virtualCenterEvent.eventId = "SV134";
					virtualCenterEvent.eventMsg = $"Physical NICs were not assigned on DVS {dcvName}";
					break;
			}
			return virtualCenterEvent;
		}

		private VirtualCenterEvent MakeVSwitchStateEvent(string text, HealthState state)
		{
			VirtualCenterEvent virtualCenterEvent = new VirtualCenterEvent()
			{
				hostName = _instName,
				severity = "normal",
				group = "ESXHostNetwork"
			};
			switch (state)
			{
				case HealthState.down:
					virtualCenterEvent.eventId = "SV138";
					// Replace strips every owner-plus-colon occurrence, so with owner h1 the name
					// h1:vSwitch0 is shown as vSwitch0.
					virtualCenterEvent.eventMsg = $"Network connectivity issue for virtual switch  {_instName.Replace($"{_ownerObject}:", "")} on host {_ownerObject}. \r\nThe following host physical network links are down - \r\nVMNIC name\r\n{text}";
					virtualCenterEvent.severity = "error";
					break;
				case HealthState.up:
					virtualCenterEvent.eventId = "SV139";
					virtualCenterEvent.eventMsg = $"Network connection to Virtual Switch {_instName.Replace($"{_ownerObject}:", "")} on host {_ownerObject} has been restored.";
					break;
				case HealthState.notassigned:
					virtualCenterEvent.eventId = "SV140";
					virtualCenterEvent.eventMsg = $"Physical nics were not assigned on switch {_instName.Replace($"{_ownerObject}:", "")} on host {_ownerObject}";
					break;
			}
			return virtualCenterEvent;
		}

	}
}
