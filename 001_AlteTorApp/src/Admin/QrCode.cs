using QRCoder;

namespace AlteTor.App.Admin;

/// <summary>
/// A QR code's dark modules at error correction level M.
/// </summary>
public static class QrCode
{
	/// <summary>
	/// The dark modules of <paramref name="text"/>'s QR code, row-major, at
	/// error correction level M.
	/// </summary>
	public static bool[,] Modules(string text)
	{
		// A null or empty text throws before any encoding.
		ArgumentException.ThrowIfNullOrEmpty(text);

		using QRCodeGenerator generator = new();
		using QRCodeData data = generator.CreateQrCode(
			text,
			QRCodeGenerator.ECCLevel.M);
		var matrix = data.ModuleMatrix;
		int side = matrix.Count;
		bool[,] modules = new bool[side, side];

		for (int row = 0; row < side; row++)
		{
			for (int col = 0; col < side; col++)
			{
				// Copied out because the data object is disposed when the method returns.
				modules[row, col] = matrix[row][col];
			}
		}

		return modules;
	}
}
