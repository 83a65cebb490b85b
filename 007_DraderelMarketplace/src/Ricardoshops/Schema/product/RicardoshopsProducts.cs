namespace Draderel.Marketplace.Ricardoshops.Schema.product
	{
	using System.Collections.Generic;
	using System.Xml.Serialization;

	/// <summary>
	/// The product feed uploaded to Ricardoshops: one file of products, a full import or an update.
	/// </summary>
	[XmlRoot("products")]
	public class RicardoshopsProducts
		{
		[XmlAttribute]
		public bool fullImport;

		[XmlElement("product")]
		public List<RicardoshopsProduct> products = new List<RicardoshopsProduct>();
		}

	public class RicardoshopsProduct
		{
		public string refNumber;
		public RicardoshopsStatus status;

		[XmlArrayItem("translation")]
		public List<translation> name = new List<translation>();

		[XmlArrayItem("translation")]
		public List<translation> summary = new List<translation>();

		[XmlArrayItem("translation")]
		public List<translation> description = new List<translation>();

		public categories categories = new categories();
		public price price = new price();
		public taxes taxes = new taxes();
		public int stock;
		public deliveryCosts deliveryCosts;

		[XmlArrayItem("attribute")]
		public List<attribute> attributes = new List<attribute>();

		[XmlArrayItem("simpleFeature")]
		public List<simpleFeature> simpleFeatures = new List<simpleFeature>();
		}

	public enum RicardoshopsStatus
		{
		active,
		archived
		}

	public enum Locale
		{
		de,
		fr
		}

	public enum Tax
		{
		CH_full_8,
		CH_low_25,
		CH_medium_28,
		DE_full_19
		}

	/// <summary>
	/// A text in one language.
	/// </summary>
	public class translation
		{
		public translation()
			{
			}

		public translation(Locale locale, string content)
			{
			this.locale = locale;
			this.content = content;
			}

		[XmlAttribute]
		public Locale locale;

		[XmlText]
		public string content;
		}

	public class categories
		{
		public string category;
		}

	/// <summary>
	/// Amounts as text with a decimal point, e.g. "12.50".
	/// </summary>
	public class price
		{
		public string currency;
		public string value;
		public string originalPrice;
		public string absoluteDiscount;
		}

	public class taxes
		{
		public Tax tax;
		}

	public class deliveryCosts
		{
		[XmlAttribute]
		public string currency;

		[XmlText]
		public string Text;
		}

	/// <summary>
	/// A product attribute by key: one plain value, or entries with translations (e.g. keywords).
	/// </summary>
	public class attribute
		{
		public attribute()
			{
			}

		public attribute(string key)
			{
			this.key = key;
			}

		public attribute(string key, string value)
			: this(key)
			{
			this.entry.Add(new entry { value = value });
			}

		[XmlAttribute]
		public string key;

		[XmlElement("entry")]
		public List<entry> entry = new List<entry>();
		}

	public class entry
		{
		public entry()
			{
			}

		public entry(Locale locale, string content)
			{
			this.translation.Add(new translation(locale, content));
			}

		public string value;

		[XmlElement("translation")]
		public List<translation> translation = new List<translation>();
		}

	/// <summary>
	/// A feature shown with the product: its name and value, each in one language.
	/// </summary>
	public class simpleFeature
		{
		public simpleFeature()
			{
			}

		public simpleFeature(string id, Locale nameLocale, string name, Locale valueLocale, string value)
			{
			this.id = id;
			this.name.Add(new translation(nameLocale, name));
			this.value.Add(new translation(valueLocale, value));
			}

		[XmlAttribute]
		public string id;

		[XmlArrayItem("translation")]
		public List<translation> name = new List<translation>();

		[XmlArrayItem("translation")]
		public List<translation> value = new List<translation>();
		}
	}
