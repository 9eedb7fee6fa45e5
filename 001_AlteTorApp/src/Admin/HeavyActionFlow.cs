using AlteTor.Api;
using AlteTor.Api.Admin;
using AlteTor.Core;
using AlteTor.Localization;

namespace AlteTor.App.Admin;

/// <summary>
/// What the client sends when asked to carry out a heavy action: the
/// reason, the call link where given, and the confirmation code where one
/// is due.
/// </summary>
public sealed record HeavyActionRequest(
	string Reason,
	string? Link,
	string? TwoFactorCode)
{
	/// <summary>Names only the reason's length; the link and the code stay
	/// out of any printout.</summary>
	public override string ToString() => $"HeavyActionRequest {{ Reason = {Reason.Length} chars }}";
}

/// <summary>
/// The confirmation a heavy action's panel asks for.
///
/// The reason is always retyped; the call link only where
/// <c>LinkRequired</c> says so; the target's name only where
/// <c>Irreversible</c> says so; the confirmation code only where
/// <c>StepUp</c> does (and once more after the server answers
/// <c>STEP_UP_REQUIRED</c>).
/// </summary>
public sealed class HeavyActionDraft
{
	public HeavyActionDraft(HeavyAction action, AdminMode admin)
	{
		ArgumentNullException.ThrowIfNull(action);
		ArgumentNullException.ThrowIfNull(admin);

		Action = action;
		_admin = admin;
	}

	private readonly AdminMode _admin;

	/// <summary>
	/// The server answered <c>STEP_UP_REQUIRED</c> for this draft; from then
	/// on the code box stays until a send succeeds.
	/// </summary>
	private bool _codeAskedAgain;

	public HeavyAction Action { get; }

	public string Reason { get; set; } = "";

	/// <summary>The call link; typed or empty.</summary>
	public string Link { get; set; } = "";

	public string TypedTarget { get; set; } = "";

	public string Code { get; set; } = "";

	/// <summary>
	/// An irreversible action with a target asks for the target's name,
	/// retyped.
	/// </summary>
	public bool NeedsTarget =>
		Action.Irreversible && !string.IsNullOrEmpty(Action.Target);

	/// <summary>
	/// A code is due only for step-up actions. Irreversible ones ask every time; others ask when
	/// the admin mode's step-up is not open or the server has asked again.
	/// </summary>
	public bool NeedsCode =>
		Action.StepUp &&
		(Action.Irreversible || _codeAskedAgain || !_admin.StepUpOpen);

	/// <summary>The reason's problem, if it has one — ten to 2000 characters
	/// after trimming.</summary>
	public Msg? ReasonProblem()
	{
		int length = JsText.Trim(Reason).Length;

		// Bounds are inclusive and count the trimmed text, so ten characters padded with spaces
		// pass and nine never do.
		return length < 10 ? L.Admin.Heavy.ReasonShort(10.0)
			: length > 2000 ? L.Admin.Heavy.ReasonLong(2000.0)
			: null;
	}

	/// <summary>The call link's problem: missing while the action requires
	/// one.</summary>
	public Msg? LinkProblem() =>
		Action.LinkRequired && JsText.Trim(Link).Length == 0
			? L.Admin.Heavy.LinkMissing
			: null;

	/// <summary>The target retype's problem, if a retype is due and does not
	/// match.</summary>
	public Msg? TargetProblem() =>
		NeedsTarget &&
		!string.Equals(JsText.Trim(TypedTarget), Action.Target, StringComparison.OrdinalIgnoreCase)
			? L.Admin.Heavy.TargetMismatch(Action.Target!)
			: null;

	/// <summary>The confirmation code's problem, if a code is due now and there
	/// is none.</summary>
	public Msg? CodeProblem() =>
		NeedsCode && JsText.Trim(Code).Length == 0
			? L.Admin.Heavy.CodeMissing
			: null;

	/// <summary>Every fence standing between the draft and the press, in panel
	/// order — empty exactly when <see cref="Ready"/>.</summary>
	public IReadOnlyList<Msg> Problems()
	{
		var problems = new List<Msg>();
		// This order is the panel order, and the order the messages are listed in.
		Msg?[] checks = [ReasonProblem(), LinkProblem(), TargetProblem(), CodeProblem()];

		foreach (Msg? problem in checks)
		{
			if (problem is { } message)
			{
				problems.Add(message);
			}
		}

		return problems;
	}

	/// <summary>Whether the panel's button is allowed to send now.</summary>
	public bool Ready => Problems().Count == 0;

	/// <summary>
	/// Sends the draft through <paramref name="send"/>.
	///
	/// A <c>STEP_UP_REQUIRED</c> refusal makes <see cref="NeedsCode"/> true
	/// from then on; that refusal and <c>TOTP_CODE_INVALID</c> clear the code
	/// box. Any refusal is returned as the server's error. After a successful
	/// send that carried a code for an action that is not irreversible, the
	/// admin mode is marked as stepped up.
	/// </summary>
	public async Task<AppError?> SendAsync(
		Func<HeavyActionRequest, CancellationToken, Task> send,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(send);

		// Ready is checked again here, so a draft with a problem is never sent even if the
		// button's state is stale.
		if (!Ready)
		{
			throw new InvalidOperationException("The heavy action's form has problems.");
		}

		// Taken before the send and trimmed. When no code is due it is null, so a leftover code in
		// the box is not sent.
		string? code = NeedsCode ? JsText.Trim(Code) : null;
		string link = JsText.Trim(Link);

		try
		{
			await send(
				new HeavyActionRequest(
					JsText.Trim(Reason),
					link.Length == 0 ? null : link,
					code),
				cancellationToken);
		}
		catch (ApiRequestException failure)
		{
			// This keeps NeedsCode true even though the admin mode may still report step-up as
			// open.
			if (failure.Error.Code == "STEP_UP_REQUIRED")
			{
				_codeAskedAgain = true;
			}

			// The code box is cleared so the refused code is not sent again.
			if (failure.Error.Code is "STEP_UP_REQUIRED" or "TOTP_CODE_INVALID")
			{
				Code = "";
			}

			// Only ApiRequestException is caught; cancellation and other failures propagate with
			// the draft unchanged.
			return failure.Error;
		}

		// An irreversible action's code confirms only that action, so it does not open step-up.
		if (code is not null && !Action.Irreversible)
		{
			_admin.SteppedUp();
		}

		// After success, whether a code is due depends on the admin mode again.
		_codeAskedAgain = false;

		return null;
	}
}
