using System.Text;
using AlteTor.Api;
using Tmds.DBus.Protocol;

namespace AlteTor.Session.Vaults;

/// <summary>
/// Token store on the system Secret Service (GNOME Keyring, normally), spoken over D-Bus with
/// Tmds.DBus.Protocol.
/// </summary>
/// <remarks>
/// Items are found by their attributes through one <c>SearchItems</c> call, which tells unlocked
/// items from locked ones without reading a secret. Only locked items lead to an unlock prompt.
/// </remarks>
public sealed class SecretServiceClient : ISecretService
{
	internal const string BusName = "org.freedesktop.secrets";
	internal const string ServicePath = "/org/freedesktop/secrets";
	/// <summary>
	/// The alias path stands for whichever collection the service treats as default, so writes need
	/// no lookup first.
	/// </summary>
	internal const string DefaultCollection = "/org/freedesktop/secrets/aliases/default";
	internal const string ServiceInterface = "org.freedesktop.Secret.Service";
	internal const string CollectionInterface = "org.freedesktop.Secret.Collection";
	internal const string ItemInterface = "org.freedesktop.Secret.Item";
	internal const string PromptInterface = "org.freedesktop.Secret.Prompt";

	/// <summary>
	/// How long a prompt stays open before it is dismissed. The specification imposes no timeout;
	/// dismissing a prompt nobody answered keeps prompts from piling up.
	/// </summary>
	public static readonly TimeSpan PromptTimeout = TimeSpan.FromSeconds(30);

	/// <summary>D-Bus's own word for "there is no prompt".</summary>
	private const string NoPrompt = "/";

	private readonly string? _busAddress;
	private readonly IReadOnlyDictionary<string, string> _attributes;
	private readonly string _label;
	private readonly TimeProvider _time;

	/// <summary>
	/// The attributes both tag new items and select the items to read or delete. Two clients with
	/// equal attributes therefore share one item.
	/// </summary>
	public SecretServiceClient(string? busAddress, IReadOnlyDictionary<string, string> attributes,
		string label, TimeProvider time)
	{
		ArgumentNullException.ThrowIfNull(attributes);
		ArgumentException.ThrowIfNullOrEmpty(label);
		ArgumentNullException.ThrowIfNull(time);

		_busAddress = busAddress;
		_attributes = attributes;
		_label = label;
		_time = time;
	}

	/// <summary>
	/// Reads the token, unlocking the items first if they are all locked. <c>null</c> when there
	/// is nothing to read at all.
	/// </summary>
	public Task<string?> ReadAsync(CancellationToken cancellationToken)
	{
		return RunAsync(async (bus, session) =>
		{
			var (unlocked, locked) = await SearchAsync(bus).ConfigureAwait(false);

			// A prompt appears only when nothing matching is unlocked. If any item is already
			// unlocked, the locked ones are left alone.
			if (unlocked.Length == 0 && locked.Length > 0)
			{
				unlocked = await UnlockAsync(bus, locked, cancellationToken).ConfigureAwait(false);
			}

			// When several items match, the first path the service returned is read.
			return unlocked.Length == 0 ? null : await GetSecretAsync(bus, unlocked[0], session).ConfigureAwait(false);
		}, cancellationToken);
	}

	/// <summary>
	/// Stores, unlocking the default collection first and replacing whatever it already holds:
	/// <c>replace</c> is set.
	/// </summary>
	public Task WriteAsync(string secret, CancellationToken cancellationToken)
	{
		ArgumentException.ThrowIfNullOrEmpty(secret);

		return RunAsync(async (bus, session) =>
		{
			// CreateItem needs the default collection unlocked. If it already is, Unlock returns
			// "/" and no prompt is shown.
			await UnlockAsync(bus, [new ObjectPath(DefaultCollection)], cancellationToken).ConfigureAwait(false);

			var prompt = await CreateItemAsync(bus, session, secret).ConfigureAwait(false);

			if (prompt != NoPrompt)
			{
				await PromptAsync(bus, prompt, cancellationToken).ConfigureAwait(false);
			}

			// The value only satisfies RunAsync's generic result.
			return true;
		}, cancellationToken);
	}

	/// <summary>
	/// Removes the items matching this client's attributes and nobody else's - a keyring is shared
	/// by everything that speaks to it.
	/// </summary>
	public Task ClearAsync(CancellationToken cancellationToken)
	{
		return RunAsync(async (bus, _) =>
		{
			var (unlocked, locked) = await SearchAsync(bus).ConfigureAwait(false);

			// Locked items are deleted too. Each Delete may need its own prompt, and those prompts
			// are answered one at a time.
			foreach (var item in unlocked.Concat(locked))
			{
				var prompt = await bus.CallMethodAsync(Call(bus, item.ToString(), ItemInterface, "Delete"),
					static (message, _) => message.GetBodyReader().ReadObjectPathAsString()).ConfigureAwait(false);

				if (prompt != NoPrompt)
				{
					await PromptAsync(bus, prompt, cancellationToken).ConfigureAwait(false);
				}
			}

			return true;
		}, cancellationToken);
	}

	/// <summary>
	/// Task.Run keeps the D-Bus work off the caller's context. A token that is already cancelled
	/// means no connection is made.
	/// </summary>
	private Task<T> RunAsync<T>(Func<DBusConnection, string, Task<T>> operation, CancellationToken cancellationToken)
		=> Task.Run(() => RunOnBusAsync(operation, cancellationToken), cancellationToken);

	/// <summary>
	/// Connects and opens a session for one call, and gives both to the operation.
	/// </summary>
	/// <remarks>
	/// The bus is closed when this method returns, not with the client: every call gets its own
	/// connection. D-Bus failures, and a missing session bus, leave this method as
	/// <see cref="SecretServiceUnavailableException"/>.
	/// </remarks>
	private async Task<T> RunOnBusAsync<T>(Func<DBusConnection, string, Task<T>> operation, CancellationToken cancellationToken)
	{
		var bus = new DBusConnection(_busAddress
			?? throw new SecretServiceUnavailableException("There is no session bus to reach the system Secret Service on."));

		try
		{
			await bus.ConnectAsync().ConfigureAwait(false);
			// A session belongs to the connection that opened it, so the two are always handed on
			// together.
			var session = await OpenSessionAsync(bus).ConfigureAwait(false);

			try
			{
				// Only these two D-Bus exception types are wrapped.
				// SecretPromptDismissedException, OperationCanceledException and others pass
				// through unchanged.
				return await operation(bus, session).ConfigureAwait(false);
			}
			catch (DBusConnectionException connection)
			{
				throw new SecretServiceUnavailableException($"The system Secret Service could not be used: {connection.Message}", connection);
			}
			catch (DBusErrorReplyException error)
			{
				throw new SecretServiceUnavailableException($"The system Secret Service turned the request down: {error.ErrorName}", error);
			}
		}
		catch (DBusConnectionException connection)
		{
			// Raised while connecting or opening the session, before the inner guard applies.
			throw new SecretServiceUnavailableException($"The system Secret Service could not be used: {connection.Message}", connection);
		}
		catch (DBusErrorReplyException error)
		{
			// Opening the session is refused where the bus has no Secret Service at all.
			throw new SecretServiceUnavailableException($"The system Secret Service turned the request down: {error.ErrorName}", error);
		}
		finally
		{
			// Here, so a connection that failed to connect or to open its session is closed too.
			bus.Dispose();
		}
	}

	private static async Task<string> OpenSessionAsync(DBusConnection bus)
	{
		var writer = bus.GetMessageWriter();
		writer.WriteMethodCallHeader(BusName, ServicePath, ServiceInterface, "OpenSession", "sv");
		// The plain algorithm takes an empty input, and secrets then travel as raw bytes within
		// the session.
		writer.WriteString("plain");
		writer.WriteVariantString("");

		// `OpenSession` answers with the algorithm's output as a variant, which `plain` never uses,
		// followed by the session's object path.
		var reply = bus.CallMethodAsync(writer.CreateMessage(), static (message, _) =>
		{
			var reader = message.GetBodyReader();
			reader.ReadVariantValue();
			return reader.ReadObjectPathAsString();
		});

		return await reply.ConfigureAwait(false);
	}

	/// <summary>
	/// The items matching this client's attributes, split by whether they are locked.
	/// <c>SearchItems</c> answers both halves at once.
	/// </summary>
	private async Task<(ObjectPath[] Unlocked, ObjectPath[] Locked)> SearchAsync(DBusConnection bus)
	{
		var writer = bus.GetMessageWriter();
		writer.WriteMethodCallHeader(BusName, ServicePath, ServiceInterface, "SearchItems", "a{ss}");
		WriteAttributes(ref writer);

		return await bus.CallMethodAsync(writer.CreateMessage(), static (message, _) =>
		{
			var reader = message.GetBodyReader();
			// The first array holds the unlocked paths and the second the locked ones. Swapping
			// the reads would swap the halves.
			return (reader.ReadArrayOfObjectPath(), reader.ReadArrayOfObjectPath());
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Unlocks objects, waiting out the prompt the service reports. Returns the paths that were
	/// unlocked directly, or those the prompt's <c>Completed</c> signal carries.
	/// </summary>
	private async Task<ObjectPath[]> UnlockAsync(DBusConnection bus, ObjectPath[] objects, CancellationToken cancellationToken)
	{
		var writer = bus.GetMessageWriter();
		writer.WriteMethodCallHeader(BusName, ServicePath, ServiceInterface, "Unlock", "ao");
		writer.WriteArray(objects);

		var (unlocked, prompt) = await bus.CallMethodAsync(writer.CreateMessage(), static (message, _) =>
		{
			var reader = message.GetBodyReader();
			// Unlock answers first with the paths it unlocked at once, then with a prompt path,
			// which is "/" when none is needed.
			return (reader.ReadArrayOfObjectPath(), reader.ReadObjectPathAsString());
		}).ConfigureAwait(false);

		if (prompt == NoPrompt)
		{
			return unlocked;
		}

		var result = await PromptAsync(bus, prompt, cancellationToken).ConfigureAwait(false);
		// Anything but an array of paths counts as nothing unlocked, so ReadAsync then returns
		// null.
		return result.Type == VariantValueType.Array ? result.GetArray<ObjectPath>() : [];
	}

	private static Task<string> GetSecretAsync(DBusConnection bus, ObjectPath item, string session)
	{
		var writer = bus.GetMessageWriter();
		writer.WriteMethodCallHeader(BusName, item.ToString(), ItemInterface, "GetSecret", "o");
		writer.WriteObjectPath(session);

		// The secret comes back as a (oayays) struct for this session.
		return bus.CallMethodAsync(writer.CreateMessage(), static (message, _) =>
		{
			var reader = message.GetBodyReader();
			// The struct starts on an 8-byte boundary, so the reader must be aligned before
			// reading its fields.
			reader.AlignStruct();
			reader.ReadObjectPath();                     // the session, echoed back
			reader.ReadArrayOfByte();                    // the parameters - empty with `plain`
			// Decoded as UTF-8, the encoding CreateItemAsync stores with.
			return Encoding.UTF8.GetString(reader.ReadArrayOfByte());
		});
	}

	private Task<string> CreateItemAsync(DBusConnection bus, string session, string secret)
	{
		var properties = new Dictionary<string, VariantValue>(StringComparer.Ordinal)
		{
			["org.freedesktop.Secret.Item.Label"] = VariantValue.String(_label),
			["org.freedesktop.Secret.Item.Attributes"] = new Dict<string, string>(
				new Dictionary<string, string>(_attributes, StringComparer.Ordinal)).AsVariantValue()
		};

		var writer = bus.GetMessageWriter();
		// The signature fixes the argument order: properties, the secret struct, then the replace
		// flag.
		writer.WriteMethodCallHeader(BusName, DefaultCollection, CollectionInterface, "CreateItem", "a{sv}(oayays)b");
		writer.WriteDictionary(properties);

		writer.WriteStructureStart();
		writer.WriteObjectPath(session);
		writer.WriteArray(Array.Empty<byte>());           // parameters - `plain` has none
		writer.WriteArray(Encoding.UTF8.GetBytes(secret));
		writer.WriteString("text/plain; charset=utf8");
		// The replace flag makes an existing item with the same attributes be overwritten instead
		// of joined by a second one.
		writer.WriteBool(true);

		return bus.CallMethodAsync(writer.CreateMessage(), static (message, _) =>
		{
			var reader = message.GetBodyReader();
			reader.ReadObjectPath();                     // the new item
			// Only the prompt path is kept. It is "/" when the item was created without one.
			return reader.ReadObjectPathAsString();
		});
	}

	/// <summary>
	/// Shows the prompt and waits for it to be answered or dismissed, dismissing it itself when
	/// nobody answers within <see cref="PromptTimeout"/>.
	/// </summary>
	/// <remarks>
	/// The <c>Completed</c> signal is watched before <c>Prompt</c> is called, so an answer that
	/// arrives quickly is not missed.
	/// </remarks>
	private async Task<VariantValue> PromptAsync(DBusConnection bus, string prompt, CancellationToken cancellationToken)
	{
		// Continuations run asynchronously so the awaiting code does not resume inside the signal
		// handler.
		var completed = new TaskCompletionSource<(bool Dismissed, VariantValue Outcome)>(TaskCreationOptions.RunContinuationsAsynchronously);

		var watch = await bus.WatchSignalAsync(
			null,
			prompt,
			PromptInterface,
			"Completed",
			static (message, _) =>
			{
				var reader = message.GetBodyReader();
				return (reader.ReadBool(), reader.ReadVariantValue());
			},
			notification =>
			{
				// A notification with neither a value nor an exception leaves the task pending.
				// The wait then ends only on the timeout or cancellation.
				if (notification.HasValue)
				{
					completed.TrySetResult(notification.Value);
				}
				else if (notification.Exception is { } exception)
				{
					completed.TrySetException(exception);
				}
			},
			ObserverFlags.None,
			emitOnCapturedContext: false).ConfigureAwait(false);

		// Disposing the watch on every exit, including the throws below, stops listening for this
		// prompt's signal.
		using (watch)
		{
			// `Prompt` itself answers with nothing - the outcome arrives on the `Completed` signal
			// watched above: whether it was dismissed, and a result variant.
			var method = bus.GetMessageWriter();
			method.WriteMethodCallHeader(BusName, prompt, PromptInterface, "Prompt", "s");
			// The argument is a window id. An empty one gives the prompt no parent window.
			method.WriteString("");

			await bus.CallMethodAsync(method.CreateMessage()).ConfigureAwait(false);

			// Waits for the answer, the timeout or cancellation, whichever comes first.
			(bool Dismissed, VariantValue Outcome) answer;

			try
			{
				// The timeout is measured on the injected TimeProvider. Cancellation surfaces as
				// OperationCanceledException without a Dismiss call.
				answer = await completed.Task.WaitAsync(PromptTimeout, _time, cancellationToken).ConfigureAwait(false);
			}
			catch (TimeoutException)
			{
				// Nobody answered in time: dismiss the prompt so it does not stay open.
				var dismiss = bus.GetMessageWriter();
				dismiss.WriteMethodCallHeader(BusName, prompt, PromptInterface, "Dismiss");
				// If Dismiss itself fails, that D-Bus error surfaces instead of the exception
				// below.
				await bus.CallMethodAsync(dismiss.CreateMessage()).ConfigureAwait(false);

				throw new SecretPromptDismissedException("The keyring prompt got no answer in time.");
			}

			// Dismissed means the prompt was closed without consent, and the outcome is not read.
			if (answer.Dismissed)
			{
				throw new SecretPromptDismissedException("The player dismissed the keyring prompt.");
			}

			return answer.Outcome;
		}
	}

	private static MessageBuffer Call(DBusConnection bus, string path, string @interface, string member)
	{
		var writer = bus.GetMessageWriter();
		writer.WriteMethodCallHeader(BusName, path, @interface, member);
		return writer.CreateMessage();
	}

	/// <summary>
	/// Writes the attributes as an <c>a{ss}</c> dictionary.
	/// </summary>
	private void WriteAttributes(ref MessageWriter writer)
	{
		// WriteDictionaryEnd uses the returned position to fill in the array's length once the
		// entries are written.
		var array = writer.WriteDictionaryStart();

		foreach (var (key, value) in _attributes)
		{
			writer.WriteDictionaryEntryStart();
			writer.WriteString(key);
			writer.WriteString(value);
		}

		writer.WriteDictionaryEnd(array);
	}
}
