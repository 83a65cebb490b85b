/*
 * Plain data classes that a get_orders reply is read into. They cover the paging fields, the order
 * list, each order's addresses, payment and shipping data, and its lines with their options and
 * inputs. They hold no logic. The lower-case snake_case property names match the keys of the
 * reply, so renaming a property changes which key a name-matching JSON deserializer fills.
 */
namespace Draderel.Marketplace.Shopgate.Json_Objects.Orders
{
    /// <summary>
    /// Paging fields of a get_orders reply.
    /// </summary>
    public class Get_orders_offset
    {
        /// <summary>
        /// Held as an int rather than a bool, so a numeric 0 or 1 in the reply binds directly
        /// without conversion.
        /// </summary>
        public int has_more_results { get; set; }

        /// <summary>
        /// Position of this page within the full result, returned together with the more-results
        /// flag.
        /// </summary>
        public int offset { get; set; }
    }

    /// <summary>
    /// Reply of get_orders (with_items).
    /// </summary>
    public class Get_orders
    {
        /// <summary>
        /// An array rather than a list; when the reply has no orders key, the property stays null
        /// rather than empty, so callers must check it before iterating.
        /// </summary>
        public Order[] orders { get; set; }
    }

    /// <summary>
    /// One order; flags are 0 or 1, amounts include tax.
    /// </summary>
    public class Order
    {
        public string order_number { get; set; }

        public string customer_number { get; set; }

        public string external_customer_id { get; set; }

        /// <summary>
        /// Kept as the raw string from the reply; no date parsing happens in these classes.
        /// </summary>
        public string created_time { get; set; }

        public string currency { get; set; }

        public string mail { get; set; }

        public string phone { get; set; }

        public string mobile { get; set; }

        /// <summary>
        /// Money amounts are doubles, so they carry binary rounding; for example, 0.1 plus 0.2 is
        /// not exactly 0.3.
        /// </summary>
        public double amount_complete { get; set; }

        public double amount_shipping { get; set; }

        public double amount_shop_payment { get; set; }

        public double amount_shopgate_payment { get; set; }

        public string payment_group { get; set; }

        public string payment_transaction_number { get; set; }

        /// <summary>
        /// The three status flags are ints like has_more_results, so any boolean use needs a
        /// comparison with 1.
        /// </summary>
        public int is_paid { get; set; }

        public int is_shipping_completed { get; set; }

        public int is_storno { get; set; }

        public PaymentInfos payment_infos { get; set; }

        public ShippingInfos shipping_infos { get; set; }

        /// <summary>
        /// Invoice and delivery share one Address type, and either may be null when the reply
        /// leaves it out.
        /// </summary>
        public Address invoice_address { get; set; }

        public Address delivery_address { get; set; }

        public Item[] items { get; set; }
    }

    public class Address
    {
        public string gender { get; set; }

        public string first_name { get; set; }

        public string last_name { get; set; }

        public string company { get; set; }

        public string birthday { get; set; }

        public string street_1 { get; set; }

        public string street_2 { get; set; }

        public string zipcode { get; set; }

        public string city { get; set; }

        public string country { get; set; }

        public string state { get; set; }
    }

    /// <summary>
    /// Payment data: the payer's address (PayPal) or the bank account (debit).
    /// </summary>
    public class PaymentInfos
    {
        public string payer_email { get; set; }

        public string first_name { get; set; }

        public string last_name { get; set; }

        public string address_street { get; set; }

        public string address_zip { get; set; }

        public string address_city { get; set; }

        public string address_country { get; set; }

        public string address_state { get; set; }

        public string bank_name { get; set; }

        public string bank_account_number { get; set; }

        public string bank_code { get; set; }

        public string iban { get; set; }

        public string bic { get; set; }

        public string bank_account_holder { get; set; }
    }

    public class ShippingInfos
    {
        public string name { get; set; }

        public string display_name { get; set; }
    }

    /// <summary>
    /// One order line with the chosen options and the customer's inputs.
    /// </summary>
    public class Item
    {
        public string item_number { get; set; }

        public string item_number_public { get; set; }

        public string name { get; set; }

        public string internal_order_info { get; set; }

        public int quantity { get; set; }

        public double unit_amount_with_tax { get; set; }

        /// <summary>
        /// The tax rate is a string, unlike the amounts, so it has to be parsed before any
        /// arithmetic.
        /// </summary>
        public string tax_percent { get; set; }

        /// <summary>
        /// Options and inputs are arrays that stay null when the reply has none.
        /// </summary>
        public Option[] options { get; set; }

        public Input[] inputs { get; set; }
    }

    public class Option
    {
        public string option_number { get; set; }

        public string name { get; set; }

        public string value_number { get; set; }

        public string value { get; set; }

        /// <summary>
        /// The surcharge for the chosen option value, tax included, in the same form as the input
        /// surcharge below.
        /// </summary>
        public double additional_amount_with_tax { get; set; }
    }

    public class Input
    {
        public string input_number { get; set; }

        public string label { get; set; }

        public string user_input { get; set; }

        public double additional_amount_with_tax { get; set; }
    }
}
