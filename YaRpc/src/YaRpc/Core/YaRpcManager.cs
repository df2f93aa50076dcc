/*
 * Keeps the shared YaRpc state: a table mapping protocol names to connection and transport types,
 * client connect logic, server listening, a registry of remotable objects by string key, random
 * identifier generation and global settings. A connect resolves the protocol from the address and
 * merges default and user parameters. It then connects a transport if the protocol has one, and
 * initializes a connection, chaining asynchronous callbacks through one YaRpcAsyncResult whose Tag
 * changes along the way. Listening keeps three maps under one lock: address to listening
 * transport, transport to its accepted connections, and connection back to its listening
 * transport. StopListening and NotifyConnectionClosed keep those maps consistent, while the
 * protocol table and the object maps each have their own lock object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;


namespace YaRpc.Core
{
    using YaRpc.Connections;
    using YaRpc.Connections.Native;
    using YaRpc.InternalUtils;
    using YaRpc.Tools;
    using YaRpc.Transports;



	#region Additional - types

	using Connection = IYaRpcConnection;
	using Transport  = YaRpc.Transports.IYaRpcTransport;

	#endregion



	/// <summary>
	/// Every member and all state are static, so protocols, listeners and registered objects are
	/// shared by every caller.
	/// </summary>
	public static class YaRpcManager
	{
		#region Registered protocol management

		/// <summary>
		/// One registered protocol: the lower-cased name, the types, their public parameterless
		/// constructors resolved once at registration, and defaults already copied through
		/// CombineParameters. TransportType and TransportCtor stay null for a protocol without a
		/// transport layer, which BeginConnect and StartListening test.
		/// </summary>
		private class ProtocolInfo
		{
			public string					Name;
			
			public Type						ConnectionType;
			public Type						TransportType;

			public ConstructorInfo			ConnectionCtor;
			public ConstructorInfo			TransportCtor;

			public IDictionary<string, object>   DefaultParameters;
		}



		/// <summary>
		/// Keyed by lower-cased protocol name; every read and write locks this dictionary itself.
		/// </summary>
		private static Dictionary<string, ProtocolInfo> _registeredProtocols			= new Dictionary<string, ProtocolInfo>();
		/// <summary>
		/// Used by RegisterProtocol; the anchors make it match the whole name, and case is ignored.
		/// </summary>
		private static Regex							_regexProtocolName				= new Regex("^" + Utils.PROTOCOL_NAME_REGEX + "*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);



		/// <summary>
		/// Static field initializers run before this body, so the table and the regex already exist
		/// when the two built-in protocols are registered. Both use the native connection and
		/// differ only in transport type and default port.
		/// </summary>
		static YaRpcManager()
		{
			Dictionary<string, object> defaultParameters;

			
			defaultParameters = new Dictionary<string, object>();
			defaultParameters["default_tcp_port"] = YaRpcConnectionNative.DEFAULT_TCP_PORT;
			RegisterProtocol("ynp", typeof(YaRpcConnectionNative), typeof(YaRpcTransportTcp), defaultParameters);


			defaultParameters = new Dictionary<string, object>();
			defaultParameters["default_tcp_port"] = YaRpcConnectionNative.DEFAULT_TCP_SSL_PORT;
			RegisterProtocol("ynp+ssl", typeof(YaRpcConnectionNative), typeof(YaRpcTransportTcpSsl), defaultParameters);
		}


		/// <summary>
		/// All checks run before anything is stored, so a rejected call leaves the table unchanged.
		/// transportType may be null for a connection that works without a transport. Duplicates
		/// are detected under the lock after lower-casing, so "YNP" collides with "ynp".
		/// </summary>
		public static void RegisterProtocol(string name, Type connectionType, Type transportType, IDictionary<string, object> defaultParameters)
		{
			ProtocolInfo protocolInfo;


			if(name == null) throw new ArgumentNullException("name");

			if(!_regexProtocolName.IsMatch(name))
				throw new ArgumentException("Protocol name is not valid ('" + name + "').", "name");


			if(connectionType == null) throw new ArgumentNullException("connectionType");

			if(!Utils.TYPE_IYARPC_CONNECTION.IsAssignableFrom(connectionType))
				throw new ArgumentException("The type '" + connectionType.FullName + "' does not implement IYaRpcConnection interface.", "connectionType");


			if(transportType != null && !Utils.TYPE_IYARPC_TRANSPORT.IsAssignableFrom(transportType))
				throw new ArgumentException("The type '" + transportType.FullName + "' does not implement IYaRpcTransport interface.", "transportType");



			name = name.ToLowerInvariant();



			protocolInfo = new ProtocolInfo();

			protocolInfo.Name				= name;
			
			protocolInfo.ConnectionType		= connectionType;
			// Resolving the constructor here rejects a type without a public parameterless
			// constructor at registration rather than at connect time, and later connects just
			// invoke it.
			protocolInfo.ConnectionCtor		= connectionType.GetConstructor(Type.EmptyTypes);
			if(protocolInfo.ConnectionCtor == null)
				throw new ArgumentException("The type '" + connectionType.FullName + "' does not have public parameterless constructor.");

			if(transportType != null)
			{
				protocolInfo.TransportType		= transportType;
				protocolInfo.TransportCtor		= transportType.GetConstructor(Type.EmptyTypes);
				if(protocolInfo.TransportCtor == null)
					throw new ArgumentException("The type '" + transportType.FullName + "' does not have public parameterless constructor.");
			}

			// Copies the defaults into a new dictionary with lower-cased keys, so later changes to
			// the caller's dictionary do not affect the protocol; a null argument yields null,
			// which CombineParameters later treats as no defaults.
			protocolInfo.DefaultParameters	= CombineParameters(null, defaultParameters);


			lock(_registeredProtocols)
			{
				if(_registeredProtocols.ContainsKey(name))
					throw new InvalidOperationException("There is already a registered protocol with same name ('" + name + "').");

				_registeredProtocols.Add(name, protocolInfo);
			}
		}


		/// <summary>
		/// Lookup is case-insensitive through lower-casing. On a miss both out values are null and
		/// false is returned; transportType is also null for a registered protocol without a
		/// transport.
		/// </summary>
		public static bool TryGetRegisteredProtocol(string name, out Type connectionType, out Type transportType)
		{
			ProtocolInfo protocolInfo;


			if(name == null) throw new ArgumentNullException("name");
			name			= name.ToLowerInvariant();

			connectionType	= null;
			transportType	= null;


			lock(_registeredProtocols)
			{
				if(!_registeredProtocols.TryGetValue(name, out protocolInfo))
					return false;
			}


			connectionType = protocolInfo.ConnectionType;
			transportType  = protocolInfo.TransportType;

			return true;
		}


		/// <summary>
		/// Returns whether an entry was removed. Connects and listeners already started keep their
		/// own ProtocolInfo reference.
		/// </summary>
		public static bool UnregisterProtocol(string name)
		{
			if(name == null) throw new ArgumentNullException("name");

			name = name.ToLowerInvariant();


			lock(_registeredProtocols)
			{
				return _registeredProtocols.Remove(name);
			}
		}

		#endregion

		#region Initialization and intialization stuffs

        /// <summary>
        /// Synchronous form: starts the asynchronous connect with no callback and hands the result
        /// straight to EndConnect, which yields the connection.
        /// </summary>
        public static Connection Connect(string address)
        {
            IAsyncResult asyncResult;

            asyncResult = BeginConnect(address, null, null, null);
            return EndConnect(asyncResult);
        }


        /// <summary>
        /// Same as above, with the user parameters merged over the protocol defaults.
        /// </summary>
        public static Connection Connect(string address, IDictionary<string, object> parameters)
        {
            IAsyncResult asyncResult;

            asyncResult = BeginConnect(address, parameters, null, null);
            return EndConnect(asyncResult);
        }


		/// <summary>
		/// Protocol lookup and parameter merging run synchronously, so a null address, an
		/// unrecognized or unsupported protocol throws from this call, not through the callback.
		/// With a transport, the chain is transport.BeginConnect, TransportConnectCallback,
		/// connection.BeginIntialize, ClientConnectionInitializeCallback. Without one, the
		/// connection is initialized directly with a null transport. Tag holds a
		/// TransportConnectTag first and the connection afterwards.
		/// </summary>
		public static IAsyncResult BeginConnect(string address, IDictionary<string, object> parameters, AsyncCallback asyncCallback, object asyncState)
		{
			string			    protocolName;
			ProtocolInfo	    protocolInfo;
            YaRpcAsyncResult    asyncResult;

			Transport		    transport;
			Connection		    connection;



			if(Log.Enabled) Log.Enter("YaRpcManager.BeginConnect", "address={0}, parameters={1}, asyncCallback={2}, asyncState={3}", address, parameters, asyncCallback, asyncState);

			try
			{
				#region Get protocol info

				if(address == null) throw new ArgumentNullException("address");

				// The name is used for the lookup as returned here; registered names are stored
				// lower-cased.
				protocolName = Utils.GetProtocolNameFromUrl(address);
				if(String.IsNullOrEmpty(protocolName)) throw new ArgumentException("Cannot recognize protocol from the address ('" + address + "').", "address");


				lock(_registeredProtocols)
				{
					if(!_registeredProtocols.TryGetValue(protocolName, out protocolInfo)) throw new ArgumentException("The protocol is not supported (protocol '" + protocolName + "', address '" + address + "').");
				}

				#endregion


				#region Combine user parameters with default parameters

				// Example: defaults {default_tcp_port: P} and user {Timeout: 5} give
				// {default_tcp_port: P, timeout: 5}; a user key equal to a default key replaces
				// its value.
				parameters = CombineParameters(protocolInfo.DefaultParameters, parameters);

				#endregion


				#region Asynchronous connect

				// This one object is returned to the caller and travels as state through every
				// callback step.
				asyncResult = new YaRpcAsyncResult(asyncCallback, asyncState);


				if(protocolInfo.TransportCtor != null)
				{
					transport = (Transport)protocolInfo.TransportCtor.Invoke(null);

					// Tag is set before BeginConnect because the callback may run before
					// BeginConnect returns, and it reads Tag.
					asyncResult.Tag = new TransportConnectTag(transport, protocolInfo, parameters);

					transport.BeginConnect(address, parameters, _transportConnectCallback, asyncResult);
				}
				else
				{
					connection = (Connection)protocolInfo.ConnectionCtor.Invoke(null);

					// Set before BeginIntialize for the same reason: the initialize callback reads
					// the connection from Tag.
					asyncResult.Tag = connection;

					connection.BeginIntialize(null, parameters, _clientConnectionInitializeCallback, asyncResult);
				}



				return asyncResult;

				#endregion
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.BeginConnect");
			}
		}



		/// <summary>
		/// Carries what TransportConnectCallback needs to create and initialize the connection once
		/// the transport has connected.
		/// </summary>
		private class TransportConnectTag
		{
			public Transport				Transport;
			public ProtocolInfo				ProtocolInfo;
			public IDictionary<string, object>   Parameters;

			public TransportConnectTag(Transport transport, ProtocolInfo protocolInfo, IDictionary<string, object> parameters)
			{
				Transport	 = transport;
				ProtocolInfo = protocolInfo;
				Parameters	 = parameters;
			}
		}


		/// <summary>
		/// Any exception, including one from transport.EndConnect, is passed to the outer result's
		/// Failed instead of thrown, so it reaches the user through the connect result. It only
		/// rethrows when the outer result could not be recovered from AsyncState.
		/// </summary>
		private static void TransportConnectCallback(IAsyncResult asyncResult)
		{
			YaRpcAsyncResult				outerAsyncResult;
			TransportConnectTag				tcTag;
			
			Transport transport;
			ProtocolInfo protocolInfo;
			IDictionary<string, object> parameters;
			Connection connection;



			if(Log.Enabled) Log.Enter("YaRpcManager.TransportConnectCallback", "asyncResult={0}", asyncResult);

			outerAsyncResult = null;
			try
			{
				#region Handle transport connect

				outerAsyncResult = (YaRpcAsyncResult)asyncResult.AsyncState;
				// Reports on the outer result whether this inner step completed synchronously.
				outerAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);

				tcTag			= (TransportConnectTag)outerAsyncResult.Tag;
				transport		= tcTag.Transport;
				protocolInfo	= tcTag.ProtocolInfo;
				parameters		= tcTag.Parameters;

				transport.EndConnect(asyncResult);

				#endregion


				#region Handle connection initialization

				// The connection is created only after the transport has connected. Replacing Tag
				// means that from here on it holds the connection that EndConnect returns.
				connection = (Connection)protocolInfo.ConnectionCtor.Invoke(null);

				outerAsyncResult.Tag = connection;

				connection.BeginIntialize(transport, parameters, _clientConnectionInitializeCallback, outerAsyncResult);

				#endregion
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", ex);


				if(outerAsyncResult != null)
					outerAsyncResult.Failed(ex);
				else
					throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.TransportConnectCallback");
			}
		}


		/// <summary>
		/// Last client step: ends initialization and marks the outer result completed, at which
		/// point EndConnect can return the connection. Failures go to Failed as in
		/// TransportConnectCallback.
		/// </summary>
		private static void ClientConnectionInitializeCallback(IAsyncResult asyncResult)
		{
			YaRpcAsyncResult outerAsyncResult;



			if(Log.Enabled) Log.Enter("YaRpcManager.ClientConnectionInitializeCallback", "asyncResult={0}", asyncResult);

			outerAsyncResult = null;

			try
			{
				Connection connection;

				
				outerAsyncResult = (YaRpcAsyncResult)asyncResult.AsyncState;
				outerAsyncResult.TrackSynchronousCompletion(asyncResult.CompletedSynchronously);

				connection = (Connection)outerAsyncResult.Tag;
				connection.EndInitialize(asyncResult);

				outerAsyncResult.Completed();

				
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Event("Exception occured (will be delegated to user callback): {0}", ex);

				if(outerAsyncResult != null)
					outerAsyncResult.Failed(ex);
				else
					throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.ClientConnectionInitializeCallback");
			}
		}


		/// <summary>
		/// Accepts only results from BeginConnect, since it expects a YaRpcAsyncResult with the
		/// connection in Tag; Tag is read only after End returns.
		/// </summary>
		public static Connection EndConnect(IAsyncResult asyncResult)
		{
			YaRpcAsyncResult yaRpcAsyncResult;
			Connection connection;



			if(Log.Enabled) Log.Enter("YaRpcTransportTcp.EndConnect", "asyncResult={0}", asyncResult);

			try
			{
				yaRpcAsyncResult = YaRpcAsyncResult.GetFrom(asyncResult);
				yaRpcAsyncResult.End();

				connection = (Connection)yaRpcAsyncResult.Tag;


				return connection;
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcTransportTcp.EndConnect");
			}
		}

		#endregion



		#region Listening (server) stuffs

		/// <summary>
		/// Per-listener state passed to the transport as callback state, and kept in each accepted
		/// connection's Tag while that connection initializes.
		/// </summary>
		private class ListeningState
		{
			public Transport			ListeningTransport;
			public YaRpcConnectionAccepted	UserCallback;
			public object					UserCallbackState;
			public ProtocolInfo			ProtocolInfo;
			public IDictionary<string, object> Parameters;
		}


		public static void StartListening(string address)
		{
			StartListening(address, null, null, null);
		}


		public static void StartListening(string address, IDictionary<string, object> parameters)
		{
			StartListening(address, parameters, null, null);
		}


		/// <summary>
		/// The address string is the key in _listenTransports and is compared exactly, so a second
		/// call with the same string throws YaRpcException. Only protocols with a transport can
		/// listen. Both maps are filled before the transport starts, so a connection accepted at
		/// once finds its set. If the transport's StartListening throws, both entries are removed
		/// and the exception rethrown.
		/// </summary>
		public static void StartListening(string address, IDictionary<string, object> parameters, YaRpcConnectionAccepted callback, object callbackState)
		{
			string			protocolName;
			ProtocolInfo	protocolInfo;
			Transport		listeningTransport;

			ListeningState	listeningState;
			Set<Connection> initConnections;



			if(Log.Enabled) Log.Enter("YaRpcManager.StartListening", "address={0}, parameters={1}, callback={2}, callbackState={3}", address, parameters, callback, callbackState);

			try
			{
				#region Check parameters

				if(address == null) throw new ArgumentNullException("address");


				protocolName = Utils.GetProtocolNameFromUrl(address);
				if(String.IsNullOrEmpty(protocolName)) throw new ArgumentException("Cannot recognize protocol from the address ('" + address + "').", "address");


				lock(_registeredProtocols)
				{
					if(!_registeredProtocols.TryGetValue(protocolName, out protocolInfo)) throw new ArgumentException("The protocol is not supported (protocol '" + protocolName + "', address '" + address + "').");
				}


				if(protocolInfo.TransportCtor == null) throw new ArgumentException("The protocol '" + protocolName + "' does not support listening, because it does not define any transport layer.");

				listeningTransport = (Transport)protocolInfo.TransportCtor.Invoke(null);


				parameters			= CombineParameters(protocolInfo.DefaultParameters, parameters);
				#endregion


				#region Start listening

				listeningState						= new ListeningState();
				listeningState.UserCallback			= callback;
				listeningState.UserCallbackState	= callbackState;
				listeningState.ProtocolInfo			= protocolInfo;
				listeningState.ListeningTransport	= listeningTransport;
				listeningState.Parameters			= parameters;

				// Starts empty; ListenConnectionIntializedCallback adds each connection once its
				// initialization succeeds.
				initConnections						= new Set<Connection>();



				lock(_listenTransports)
				{
					if(_listenTransports.ContainsKey(address))
						throw new YaRpcException("Listening on this local address is already in progress ('" + address + "').");


					_listenTransports.Add(address, listeningTransport);
					_listenAcceptedConnections.Add(listeningTransport, initConnections);
				}


				try
				{
					listeningTransport.StartListening(address, parameters, _listenChannelEstabilishedCallback, listeningState);
				}
				catch
				{
					if(Log.Enabled) Log.Event("IYaRpcTransport.StartListening failed, restoring internal structures...");

					lock(_listenTransports)
					{
						_listenTransports.Remove(address);
						_listenAcceptedConnections.Remove(listeningTransport);
					}

					throw;
				}

				#endregion
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.StartListening");
			}
		}



		/// <summary>
		/// With no user parameters, returns the defaults object itself, so the result may be the
		/// very dictionary stored in ProtocolInfo. Otherwise builds a new dictionary: default keys
		/// are copied as they are, then user keys are lower-cased and overwrite them. User entries
		/// with a null key are skipped.
		/// </summary>
		private static IDictionary<string, object> CombineParameters(IDictionary<string, object> defaultParameters, IDictionary<string, object> userParameters)
		{
			Dictionary<string, object> combinedParameters;
			int minimalCap;



			if(userParameters == null)
				return defaultParameters;


			// Starting capacity is the larger count, e.g. 3 user and 1 default give 3; it is
			// raised to 1 when both are empty, and the dictionary grows if the union is larger.
			minimalCap = Math.Max(userParameters.Count,
								  defaultParameters != null ? defaultParameters.Count : 0);
			if(minimalCap <= 0) minimalCap = 1;

			combinedParameters = new Dictionary<string, object>(minimalCap);
			

			if(defaultParameters != null)
			{
				foreach(KeyValuePair<string, object> deafultParameter in defaultParameters)
					combinedParameters.Add(deafultParameter.Key, deafultParameter.Value);
			}


			if(userParameters != null)
			{
				foreach(KeyValuePair<string, object> userParameter in userParameters)
				{
					if(userParameter.Key == null) continue;

					combinedParameters[userParameter.Key.ToLowerInvariant()] = userParameter.Value;
				}
			}

			return combinedParameters;
		}



		/// <summary>
		/// Called by the listening transport for each accepted channel. Creates a connection of the
		/// protocol's type and begins initializing it over the new transport. The connection itself
		/// is the async state, and its Tag carries the ListeningState until initialization ends.
		/// Exceptions here are logged and not propagated to the transport.
		/// </summary>
		private static void ListenChannelEstabilishedCallback(Transport listeningTransport, Transport estabilishedTransport, object stateObj)
		{
			ListeningState listeningState;
			Connection connection;



			if(Log.Enabled) Log.Enter("YaRpcManager.ListenChannelEstabilishedCallback", "listeningTransport={0}, estabilishedTransport={1}, stateObj={2}", listeningTransport, estabilishedTransport, stateObj);

			try
			{
				listeningState = (ListeningState)stateObj;
				connection = (Connection)listeningState.ProtocolInfo.ConnectionCtor.Invoke(null);

				connection.Tag = listeningState;
				connection.BeginIntialize(estabilishedTransport, listeningState.Parameters, _listenConnectionIntializedCallback, connection);
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Event("Exception occured (will be ignored): {0}", ex);
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.ListenChannelEstabilishedCallback");
			}
		}



		/// <summary>
		/// Finishes server-side initialization. Tag is cleared right after reading so the
		/// ListeningState is not left on the connection.
		/// </summary>
		private static void ListenConnectionIntializedCallback(IAsyncResult asyncResult)
		{
			Connection connection;
			ListeningState listeningState;
			Transport listeningTransport;
			bool		closeConnection;
			Set<Connection> initConnections;



			if(Log.Enabled) Log.Enter("YaRpcManager.ListenConnectionIntializedCallback", "asyncResult={0}", asyncResult);

			try
			{
				connection		= (Connection)asyncResult.AsyncState;
				listeningState	= (ListeningState)connection.Tag;
				connection.Tag	= null;


				// A connection that fails to initialize is dropped: it is neither recorded nor
				// passed to the user callback.
				try
				{
					connection.EndInitialize(asyncResult);
				}
				catch(Exception ex)
				{
					if(Log.Enabled) Log.Event("Initialiazation of connection thrown an exception (will be ignored): {0}", ex);
					return;
				}


				listeningTransport = listeningState.ListeningTransport;

				closeConnection = false;
				// The listener's set is gone when StopListening ran without keeping connections,
				// or found the set empty; the connection is then closed instead of handed out. The
				// mother transport is recorded in both cases, so a later NotifyConnectionClosed
				// for it finds and removes the entry.
				lock(_listenTransports)
				{
					if(_listenAcceptedConnections.TryGetValue(listeningTransport, out initConnections))
					{
						initConnections.Add(connection);
					}
					else
					{
						closeConnection = true;
					}

					_listenMotherTransports.Add(connection, listeningTransport);
				}
				// Closing happens outside the lock.
				if(closeConnection == true)
				{
					if(connection is YaRpcConnectionBase)
						((YaRpcConnectionBase)connection).InternalClose(false, true, "Listening transport has been closed during the connection initialization.");
					else
						connection.Close(false);

					return;
				}
				

				// The user callback runs outside the lock; its exceptions are logged and dropped.
				if(listeningState.UserCallback != null)
				{
					try
					{
						listeningState.UserCallback(connection, listeningState.UserCallbackState);
					}
					catch(Exception ex)
					{
						if(Log.Enabled) Log.Event("User callback method thrown an exception (will be ignored): {0}", ex);
					}
				}
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.ListenConnectionIntializedCallback");
			}
		}


		/// <summary>
		/// Returns false if nothing listens on exactly this address string. The address entry is
		/// always removed. With keepConnections false, the accepted set is detached and each
		/// connection closed. With true, the set stays until NotifyConnectionClosed finds it empty,
		/// or is dropped at once if it is already empty.
		/// </summary>
		public static bool StopListening(string address, bool keepConnections)
		{
			Transport listeningTransport;
			Set<Connection> acceptedConnections;



			if(Log.Enabled) Log.Enter("YaRpcManager.StopListening", "address={0}, keepConnections={1}", address, keepConnections);

			try
			{
				#region Find listening transport

				if(address == null) throw new ArgumentNullException("address");


				acceptedConnections = null;
				lock(_listenTransports)
				{
					if(!_listenTransports.TryGetValue(address, out listeningTransport))
						return false;


					_listenTransports.Remove(address);

					if(!keepConnections)
					{
						// Detaching the set under the lock means NotifyConnectionClosed calls
						// triggered by the closes below no longer find it, so the set is not
						// changed while it is enumerated outside the lock.
						_listenAcceptedConnections.TryGetValue(listeningTransport, out acceptedConnections);
						_listenAcceptedConnections.Remove(listeningTransport);
					}
					else if(_listenAcceptedConnections[listeningTransport].Count == 0)
					{
						_listenAcceptedConnections.Remove(listeningTransport);
					}
				}

				#endregion


				#region Stop listening transport

				try
				{
					// Transport errors are logged and ignored so the accepted connections are
					// still closed.
					listeningTransport.StopListening();
				}
				catch(Exception ex)
				{
					if(Log.Enabled) Log.Event("IYaRpcTransport.StopListening() thrown an exception (will be ignored): {0}", ex);
				}

				#endregion


				if(acceptedConnections != null)
				{
					foreach(Connection acceptedConnection in acceptedConnections)
					{
						try
						{
							// Each close is isolated, so one failing connection does not stop the
							// rest from closing.
							if(acceptedConnection is YaRpcConnectionBase)
								((YaRpcConnectionBase)acceptedConnection).InternalClose(false, false, "Listening socket and all its open connections has been closed by the user.");
							else
								acceptedConnection.Close(false);
						}
						catch(Exception ex)
						{
							if(Log.Enabled) Log.Event("IYaRpcConnection.Close() thrown an exception (will be ignored): {0}", ex);
						}
					}
				}


				return true;
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.StopListening");
			}

		}
		#endregion



		#region Registering remote objects

		/// <summary>
		/// Key to object with ordinal comparison; each key maps to one object.
		/// </summary>
		private static Dictionary<string, IYaRpcRemotable>		_keyToObject			= new Dictionary<string, IYaRpcRemotable>(StringComparer.Ordinal);
		/// <summary>
		/// Object to its keys, in one of three shapes: a string for one key, a string[8] with null
		/// free slots for up to eight, or a Set&lt;string&gt; beyond that. Both dictionaries are
		/// guarded by locking _keyToObject.
		/// </summary>
		private static Dictionary<IYaRpcRemotable, object>		_objectToKeys			= new Dictionary<IYaRpcRemotable, object>();


		/// <summary>
		/// Returns false without change if the key is taken, even by the same object. Example: the
		/// first key k1 stores "k1"; k2 turns it into [k1, k2, null x6]. Further keys fill null
		/// slots until a ninth finds none, so i ends at 8 and all eight keys plus the ninth move
		/// into a Set.
		/// </summary>
		public static bool RegisterObject(string objectKey, IYaRpcRemotable remotable)
		{
			IYaRpcRemotable		alreadyRegisterted;
			object				otherKeyStore;
			string[]			keys;
			int					i;
			Set<string>			keysSet;



			if(Log.Enabled) Log.Enter("YaRpcManager.RegisterObject", "objectKey={0}, remotable={1}", objectKey, remotable);

			try
			{
				if(objectKey == null) throw new ArgumentNullException("objectKey");
				if(remotable == null) throw new ArgumentNullException("remotable");


				lock(_keyToObject)
				{
					if(_keyToObject.TryGetValue(objectKey, out alreadyRegisterted))
						return false;


					#region Change internal structure

					_keyToObject.Add(objectKey, remotable);

					if(_objectToKeys.TryGetValue(remotable, out otherKeyStore))
					{
						if(otherKeyStore is string)
						{
							#region Only one key for this object (hybrid structure)

							keys		= new string[8];
							keys[0]		= (string)otherKeyStore;
							keys[1]		= objectKey;

							_objectToKeys[remotable] = keys;

							#endregion
						}
						else if(otherKeyStore is string[])
						{
							#region Only few keys (hybrid structure)


							keys = (string[])otherKeyStore;


							// Takes the first null slot, which may be one freed by
							// UnregisterObject(string).
							for(i = 0 ; i < keys.Length ; i++)
							{
								if(keys[i] == null)
								{
									keys[i] = objectKey;
									break;		// success
								}
							}


							if(i == keys.Length)
							{
								keysSet = new Set<string>(16);
								for(i = 0 ; i < keys.Length ; i++)
								{
									if(keys[i] != null)
										keysSet.Add(keys[i]);
								}
								keysSet.Add(objectKey);

								_objectToKeys[remotable] = keysSet;
							}
							#endregion
						}
						else
						{
							#region More than few keys, use Set

							keysSet			= (Set<string>)otherKeyStore;
							keysSet.Add(objectKey);

							#endregion
						}
					}
					else
					{
						_objectToKeys.Add(remotable, objectKey);
					}

					#endregion

					return true;
				}
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.RegisterObject");
			}
		}



		/// <summary>
		/// True while the object has at least one key.
		/// </summary>
		public static bool IsObjectRegisterted(IYaRpcRemotable remotable)
		{
			if(remotable == null) throw new ArgumentNullException("remotable");

			lock(_keyToObject)
			{
				return _objectToKeys.ContainsKey(remotable);
			}
		}


		/// <summary>
		/// Returns a new array, except for an unregistered object, which gets
		/// Utils.EMPTY_STRING_ARRAY. Array stores are compacted, e.g. [a, null, b, null...] gives
		/// [a, b].
		/// </summary>
		public static String[] GetObjectKeys(IYaRpcRemotable remotable)
		{
			if(remotable == null) throw new ArgumentNullException("remotable");


			object keyStore;
			

			lock(_keyToObject)
			{
				if(!_objectToKeys.TryGetValue(remotable, out keyStore))
					return Utils.EMPTY_STRING_ARRAY;



				if(keyStore is string)
				{
					return new string[] { (string)keyStore };
				}
				else if(keyStore is string[])
				{
					string[] keys, resultArray;
					int notNulls, i, j;


					keys = (string[])keyStore;

					#region Count non-null items

					notNulls = 0;
					for(i = 0 ; i < keys.Length ; i++)
					{
						if(keys[i] != null)
							notNulls++;
					}

					#endregion


					#region Create cleaned-up result array

					resultArray = new string[notNulls];
					i = 0;
					j = 0;
					while(i < keys.Length)
					{
						if(keys[i] != null)
							resultArray[j++] = keys[i];

						i++;
					}

					#endregion


					return resultArray;
				}
				else
				{
					Set<string> keysSet;


					keysSet = (Set<string>)keyStore;
					return keysSet.ToArray();
				}
			}
		}


		/// <summary>
		/// There is no null check here; a null key reaches Dictionary.ContainsKey, which throws
		/// ArgumentNullException.
		/// </summary>
		public static bool IsObjectRegisterted(string objectKey)
		{
			lock(_keyToObject)
			{
				return _keyToObject.ContainsKey(objectKey);
			}
		}


		/// <summary>
		/// Returns null when no object is registered under this key.
		/// </summary>
		public static IYaRpcRemotable GetRegisteredObject(string objectKey)
		{
			IYaRpcRemotable registeredObject;


			if(objectKey == null) throw new ArgumentNullException("objectKey");


			lock(_keyToObject)
			{
				_keyToObject.TryGetValue(objectKey, out registeredObject);
			}


			return registeredObject;
		}


		/// <summary>
		/// Removes the object and every key it had, under one lock, so no reader sees a
		/// half-removed object. Returns false if it had none.
		/// </summary>
		public static bool UnregisterObject(IYaRpcRemotable remotable)
		{
			object keyStore;



			if(Log.Enabled) Log.Enter("YaRpcManager.UnregisterObject", "remotable={0}", remotable);

			try
			{
				if(remotable == null) throw new ArgumentNullException("remotable");


				lock(_keyToObject)
				{
					if(!_objectToKeys.TryGetValue(remotable, out keyStore))
					{
						Log.Event("The remotable was not registered!");
						return false;
					}


					_objectToKeys.Remove(remotable);


					if(keyStore is string)
					{
						#region Remove only one object key

						_keyToObject.Remove((string)keyStore);

						#endregion
					}
					else if(keyStore is string[])
					{
						#region Remove few object keys

						string[] keyArray;
						int i;

						keyArray = (string[])keyStore;

						for(i = 0 ; i < keyArray.Length ; i++)
						{
							if(keyArray[i] != null)
								_keyToObject.Remove(keyArray[i]);
						}

						#endregion
					}
					else
					{
						#region Remove multiple object keys

						Set<string> keySet;

						keySet = (Set<string>)keyStore;
						foreach(string key in keySet)
						{
							_keyToObject.Remove(key);
						}

						#endregion
					}


					return true;
				}
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.UnregisterObject");
			}
		}


		/// <summary>
		/// Removes one key; the object's other keys stay. The key store is updated in place. An
		/// array slot is set to null, and the entry is dropped when no non-null slot remains. A Set
		/// entry is dropped when it holds just one key. Arrays never shrink back to a single
		/// string.
		/// </summary>
		public static bool UnregisterObject(string objectKey)
		{
			IYaRpcRemotable		remotable;
			object				keyStore;



			if(Log.Enabled) Log.Enter("YaRpcManager.UnregisterObject", "objectKey={0}", objectKey);

			try
			{
				if(objectKey == null) throw new ArgumentNullException("objectKey");


				lock(_keyToObject)
				{
					#region Find remotable

					if(!_keyToObject.TryGetValue(objectKey, out remotable))
					{
						Log.Event("No remotable registered under this object key!");
						return false;
					}


					_keyToObject.Remove(objectKey);

					#endregion


					#region Remove object <-> key association

					_objectToKeys.TryGetValue(remotable, out keyStore);

					if(keyStore is string)
						_objectToKeys.Remove(remotable);
					else if(keyStore is string[])
					{
						string[] keys;
						int notNulls;
						int i;

						
						keys = (string[])keyStore;
						notNulls = 0;
						// Example: [a, b, null...] minus a becomes [null, b, null...] with
						// notNulls 1, so the entry stays.
						for(i = 0 ; i < keys.Length ; i++)
						{
							if(keys[i] != null)
							{
								if(String.Equals(keys[i], objectKey))
									keys[i] = null;
								else
									notNulls++;
							}
						}

						if(notNulls == 0)
							_objectToKeys.Remove(remotable);
					}
					else
					{
						Set<string> keys;

						keys = (Set<string>)keyStore;
						if(keys.Count == 1)
							_objectToKeys.Remove(remotable);
						else
							keys.Remove(objectKey);
					}

					#endregion
				}


				return true;
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.UnregisterObject");
			}
		}



		/// <summary>
		/// Calls to this method are compiled in only when DEBUG is defined. It walks every key
		/// store under the registry lock and counts keys across the three shapes.
		/// </summary>
		[Conditional("DEBUG")]
		private static void RegisterCheckInvariants()
		{
			int totalMappings;

			lock(_keyToObject)
			{
				totalMappings = 0;

				foreach(KeyValuePair<IYaRpcRemotable, object> pair in _objectToKeys)
				{
					object remotable;
					object keyStore;


					remotable = pair.Key;
					keyStore  = pair.Value;


					if(keyStore is string)
					{
						string key;
					
						key = (string)keyStore;

						totalMappings++;
					}
					else if(keyStore is string[])
					{
						string[] keys;

						keys = (string[])keyStore;
						foreach(string key in keys)
						{
							if(key == null) continue;
							totalMappings++;
						}
					}
					else
					{
						Set<string> keys;

						keys = (Set<string>)keyStore;
						foreach(object key0 in keys)
						{
							string key;
					
							key = (string)key0;

							totalMappings++;
						}
					}
				}
			}
		}

		#endregion
		


		#region GUID's and object keys

		/// <summary>
		/// Shared 16-byte buffer that is also the lock object, so NewGuid and NewObjectKey run one
		/// at a time and never overwrite each other's bytes.
		/// </summary>
		private static byte[]		_newGuidBytes				= new byte[16];
		/// <summary>
		/// Created lazily under that lock by whichever of the two methods runs first.
		/// </summary>
		private static RandomNumberGenerator _randomNumberGenerator = null;


		/// <summary>
		/// Builds the Guid directly from 16 bytes of the cryptographic generator. The Guid copies
		/// the bytes, so later reuse of the buffer does not change it.
		/// </summary>
		public static Guid NewGuid()
		{
			Guid guid;


			lock(_newGuidBytes)
			{
				if(_randomNumberGenerator == null) _randomNumberGenerator = new RNGCryptoServiceProvider();

				_randomNumberGenerator.GetBytes(_newGuidBytes);
				guid = new Guid(_newGuidBytes);
			}


			return guid;
		}


		/// <summary>
		/// Produces 32 lowercase hex characters from 16 random bytes, high nibble first; byte 0x3F
		/// becomes "3f". The string is created fresh and filled in place through a fixed pointer
		/// before it is returned.
		/// </summary>
		public static unsafe string NewObjectKey()
		{
			string result;
			

			lock(_newGuidBytes)
			{
				char * chars;


				if(_randomNumberGenerator == null) _randomNumberGenerator = new RNGCryptoServiceProvider();

				_randomNumberGenerator.GetBytes(_newGuidBytes);
				result = new String('\0', _newGuidBytes.Length * 2);


				fixed(char * chars0 = result)
				{
					chars = chars0;
					foreach(byte b in _newGuidBytes)
					{
						*(chars++) = HexToChar(b >> 4);
						*(chars++) = HexToChar(b     );
					}
				}
			}


			return result;
		}


		/// <summary>
		/// Keeps the low four bits and maps them to a hex digit: 11 gives 11 - 10 + 'a' = 'b', and
		/// 7 gives '7'.
		/// </summary>
		private static char HexToChar(int a)
		{
			a = a & 0xf;

			return (char)((a > 9) ? (a - 10 + 'a') : (a + '0'));
		}

		#endregion



		#region Global settings: HideRemoteExceptionDetails, MaxReceiveMessageSize

		/// <summary>
		/// Defaults to true; a plain field with no synchronization.
		/// </summary>
		private static bool _hideRemoteExceptionDetails = true;
		public static bool HideRemoteExceptionDetails
		{
			get { return _hideRemoteExceptionDetails; }
			set { _hideRemoteExceptionDetails = value; }
		}


		/// <summary>
		/// Defaults to 16 MiB. Zero is accepted and negative values throw; Interlocked.Exchange
		/// makes the 64-bit write atomic.
		/// </summary>
		private static long _maxReceiveMessageSize		= 16777216L;				// 16 * 1024 * 1024
		public static long MaxReceiveMessageSize
		{
			get { return _maxReceiveMessageSize; }
			set
			{
				if(value < 0) throw new ArgumentOutOfRangeException("MaxReceiveMessageSize", value, "MaxReceiveMessageSize must be greater than or equal to zero.");

				Interlocked.Exchange(ref _maxReceiveMessageSize, value);
			}
		}



		/// <summary>
		/// Defaults to 8; the setter accepts only values of 1 or more.
		/// </summary>
		private static int _maxRecursionDepth			= 8;
		public static int MaxRecursionDepth
		{
			get { return _maxRecursionDepth; }
			set 
			{
				if(value <= 0) throw new ArgumentOutOfRangeException("MaxRecursionDepth", value, "The maximum recursion depth must be a positive value.");

				Interlocked.Exchange(ref _maxRecursionDepth, value);
			}
		}




		/// <summary>
		/// Defaults to false; a plain field with no synchronization.
		/// </summary>
		private static bool _blockIncomingRequests = false;
		public static bool BlockIncomingRequests
		{
			get { return _blockIncomingRequests; }
			set { _blockIncomingRequests = value; }
		}

		#endregion



		/// <summary>
		/// Address string to its listening transport. This dictionary is the lock for all three
		/// listening maps.
		/// </summary>
		private static Dictionary<string, Transport> _listenTransports							= new Dictionary<string, Transport>();

		/// <summary>
		/// Listening transport to the connections it accepted. After StopListening with
		/// keepConnections, an entry can outlive its _listenTransports entry until its last
		/// connection closes.
		/// </summary>
		private static Dictionary<Transport, Set<Connection>> _listenAcceptedConnections		= new Dictionary<Transport, Set<Connection>>();
		/// <summary>
		/// Accepted connection back to its listening transport; read by NotifyConnectionClosed.
		/// </summary>
		private static Dictionary<Connection, Transport> _listenMotherTransports					= new Dictionary<Connection, Transport>();
		
		/// <summary>
		/// Each delegate is created once here and reused by every connect and listen call.
		/// </summary>
		private static YaRpcChannelEstabilished _listenChannelEstabilishedCallback				= ListenChannelEstabilishedCallback;
		private static AsyncCallback _listenConnectionIntializedCallback						= ListenConnectionIntializedCallback;
		private static AsyncCallback _transportConnectCallback									= TransportConnectCallback;
		private static AsyncCallback _clientConnectionInitializeCallback						= ClientConnectionInitializeCallback;







		#region Connection notifications (mainly called from YaRpcConnectionBase)

		/// <summary>
		/// Only server-side connections are tracked, so client connections pass through unchanged.
		/// The connection is removed from both maps. Its accepted set is dropped once empty if its
		/// transport no longer listens at any address.
		/// </summary>
		public static void NotifyConnectionClosed(Connection connection)
		{
			Transport				motherTransport;
			Set<Connection>			sameTransportConnections;

			if(Log.Enabled) Log.Enter("YaRpcManager.NotifyConnectionClosed", "connection={0}", connection);

			try
			{
				if(connection == null)
					throw new ArgumentNullException("connection");
				
				if(connection.IsServer)
				{

					lock(_listenTransports)
					{
						if(_listenMotherTransports.TryGetValue(connection, out motherTransport))
						{
							_listenMotherTransports.Remove(connection);

							if(_listenAcceptedConnections.TryGetValue(motherTransport, out sameTransportConnections))
							{
								sameTransportConnections.Remove(connection);

								if(sameTransportConnections.Count == 0 && !_listenTransports.ContainsValue(motherTransport))
									_listenAcceptedConnections.Remove(motherTransport);
							}
						}
					}

					// motherTransport is null here only when TryGetValue found no record; that
					// case is logged and nothing else happens.
					if(motherTransport == null && Log.Enabled)
					{
						Log.Event("WARNING: Connection claims it's server-side, but it hasn't been found in internal records!");
					}
				}
			}
			catch(Exception ex)
			{
				if(Log.Enabled) Log.Exception(ex);
				throw;
			}
			finally
			{
				if(Log.Enabled) Log.Exit("YaRpcManager.NotifyConnectionClosed");
			}
		}

		#endregion



		#region Logging

		/// <summary>
		/// Returns Log.Enabled afterwards, so the caller can tell whether logging is on.
		/// </summary>
		public static bool EnableLoggingToFile(string filename, bool append)
		{
			Log.EnableToFile(filename, append);
			return Log.Enabled;
		}

		#endregion



		#region Async results memory usage optimisation

		/// <summary>
		/// Defaults to false; only stored here.
		/// </summary>
		private static bool _recycleAsyncResults = false;

		public static bool RecycleAsyncResults
		{
			get { return _recycleAsyncResults; }
			set { _recycleAsyncResults = value; }
		}

		#endregion

	}
}
