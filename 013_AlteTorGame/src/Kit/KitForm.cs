/*
 * Ties a submit button and a send callback to a set of fields. Pressing the button or submitting
 * any field runs SubmitAsync, which returns while a send runs, focuses the first invalid field, or
 * else runs send inside a SubmitGuard whose busy state drives the button's loading look. Failures
 * are logged while the button is in the tree and raised through Failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlteTor.App;
using AlteTor.App.Kit;

namespace AlteTor.Game.Kit;

/// <summary>A form: fields that validate together on submit, holding the submit button in its loading state around the send.</summary>
public sealed class KitForm
{
	private readonly KitButton _submit;
	private readonly Func<Task> _send;
	private readonly List<KitFormField> _fields = [];
	private readonly FormValidation _validation = new();
	private readonly SubmitGuard _guard = new();

	public KitForm(KitButton submit, Func<Task> send)
	{
		_submit = submit ?? throw new ArgumentNullException(nameof(submit));
		_send = send ?? throw new ArgumentNullException(nameof(send));
		_submit.Pressed += () => _ = SubmitAsync();
		_guard.BusyChanged += () => _submit.Loading = _guard.Busy;
	}

	public event Action<Exception>? Failed;

	public bool Busy => _guard.Busy;

	public KitFormField Add(KitFormField field)
	{
		ArgumentNullException.ThrowIfNull(field);
		_fields.Add(field);
		// The closure reads the field's value at validation time, not when added.
		_validation.Add(field.Validation, () => field.Input.Value);
		field.Input.Submitted += () => _ = SubmitAsync();
		return field;
	}

	public void FocusFirst()
	{
		// Focuses the first empty visible field; if none, the first field even when hidden.
		foreach (var field in _fields)
			if (field.Input.Value.Length == 0 && field.Visible)
			{
				field.Input.FocusTarget.GrabFocus();
				return;
			}
		if (_fields.Count > 0)
			_fields[0].Input.FocusTarget.GrabFocus();
	}

	public async Task SubmitAsync()
	{
		// Checked before validation so a running send does not pull focus to an invalid field.
		if (_guard.Busy)
			return;
		var invalid = _validation.FirstInvalid();
		if (invalid is not null)
		{
			_fields.Find(field => ReferenceEquals(field.Validation, invalid))?.Input.FocusTarget.GrabFocus();
			return;
		}
		if (!_guard.TryBegin())
			return;
		try
		{
			await _send();
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			if (_submit.IsInsideTree())
				AppHost.Of(_submit).Log.Warning("kit", "A form's send failed.", exception);
			Failed?.Invoke(exception);
		}
		finally
		{
			// Ends in finally so the button leaves its loading state after failure too.
			_guard.End();
		}
	}
}
