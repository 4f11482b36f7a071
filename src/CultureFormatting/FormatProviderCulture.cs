/*
 * Wraps a culture so that every GetFormat request is answered by a supplied IFormatProvider, while
 * the culture's identity comes from the base culture's LCID.
 */
using System;
using System.Globalization;

namespace CultureFormatting
{
	internal sealed class FormatProviderCulture : CultureInfo
	{
		private readonly IFormatProvider formatProvider;

		public FormatProviderCulture(CultureInfo baseCulture, IFormatProvider provider)
			: base(baseCulture.LCID)
		{
			formatProvider = provider;
		}

		public override object GetFormat(Type formatType)
		{
			return formatProvider.GetFormat(formatType);
		}
	}
}
