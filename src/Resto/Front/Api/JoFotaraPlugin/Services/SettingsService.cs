/*
 * Exposes the plugin's application-scoped settings as typed properties, and maps the two numeric
 * QR settings to their text names. It also holds fixed data such as the governorate list, the
 * trial length and a module id.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.JoFotaraPlugin.Dto;
using Resto.Front.Api.JoFotaraPlugin.Properties;

#nullable enable

namespace Resto.Front.Api.JoFotaraPlugin.Services
{
	public class SettingsService
	{
		internal string? ClientId => Settings.Default.ClientId;

		internal string? SecretKey => Settings.Default.SecretKey;

		internal string? SellerTaxId => Settings.Default.SellerTaxId;

		internal string? IncomingSequenceNumber => Settings.Default.IncomingSequenceNumber;

		internal string? SellerName => Settings.Default.SellerName;
		internal decimal DefaultTax => Settings.Default.DefaultTax;

		internal int InvoiceType => Settings.Default.InvoiceType;

		/// <summary>
		/// Maps CorrectionQR values 1 to 4 to a level name. Any other value, for example 0 or 7,
		/// falls back to "medium", which is also the name for the default setting of 2.
		/// </summary>
		internal string QRCorrection
		{
			get
			{
				switch (Settings.Default.CorrectionQR)
				{
					case 1:
						return "low";
					case 2:
						return "medium";
					case 3:
						return "high";
					case 4:
						return "ultra";
				}

				return "medium";
			}
		}
		/// <summary>
		/// Follows the same pattern for SizeQR values 1 to 5; an unknown value gives "normal",
		/// matching the default setting of 3.
		/// </summary>
		internal string QRSize
		{
			get
			{
				switch (Settings.Default.SizeQR)
				{
					case 1:
						return "tiny";
					case 2:
						return "small";
					case 3:
						return "normal";
					case 4:
						return "large";
					case 5:
						return "extralarge";
				}

				return "normal";
			}
		}

		internal string? BaseUrl => Settings.Default.BaseUrl;

		internal double TimerInterval => Settings.Default.TimerInterval;
		internal decimal OrganizationDetailsSum => Settings.Default.OrganizationDetailsSum;

		internal static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(7);

		/// <summary>
		/// Twelve code and name pairs built in code. The list is static, so a change made by any
		/// caller is seen by all of them.
		/// </summary>
		public static readonly List<City> Governorates = new ()
		{
		new City("JO-BA", "Balqa"),
		new City("JO-MN", "Ma’an"),
		new City("JO-MD", "Madaba"),
		new City("JO-MA", "Mafraq"),
		new City("JO-KA", "Karak"),
		new City("JO-JA", "Jerash"),
		new City("JO-IR", "Irbid"),
		new City("JO-AZ", "Zarqa"),
		new City("JO-AT", "At-Tafilah"),
		new City("JO-AQ", "Aqaba"),
		new City("JO-AM", "Amman"),
		new City("JO-AJ", "Ajloun")
		};

		internal const int ModuleId = 21094401;

    }
}
