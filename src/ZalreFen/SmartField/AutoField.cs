/*
 * Adds a layout button that builds a text value from up to three templates and writes it into one
 * field of the bound contact. A click checks the licence, then the configuration, then expands
 * each template with GetStringValue. GetStringValue cuts a template into literal text and
 * bracketed tags, and hands each tag to GetStringReplacementValue together with all the text built
 * so far. Each tag handler returns the complete new text, so field tags append a cleaned field
 * value while upper, lower, proper and the pad tags rewrite everything before them. The three
 * results are joined and compared with the field's current value, confirmed with the user before a
 * different existing value is replaced, and saved.
 */
using Act.Framework.Contacts;
using Act.Framework.MutableEntities;
using Act.Shared.ComponentModel;
using ZalreFen.SmartField.Exchange;
using Licensing.Common;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZalreFen.SmartField
{
    /// <summary>
    /// Contact layout control whose whole surface is one docked button; every setting below is a
    /// designer property read at click time, and nothing is computed until the button is pressed.
    /// </summary>
    [CustomControl(true)]
    [LayoutToolboxItemFriendlyName]
    public class AutoField : ContactBaseControl
    {
        /// <summary>
        /// Replaced by a new licensing object on every validation attempt in IsActivated and not
        /// read anywhere else in this class.
        /// </summary>
        private ZalreFenLicensing zalreFenLicensing;
        /// <summary>
        /// Cached licence outcome; once it reports Success, IsActivated returns true without asking
        /// the licensing engine again, while a failed result is checked again on the next click.
        /// </summary>
        private LicenseResult currentLicenseResult;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The only child control; ButtonText reads and writes its Text directly, and its Click
        /// event drives the whole generation.
        /// </summary>
        private Button btnCalculate;

        public AutoField()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// FriendlyName of the control, used when displaying the Component in the Layout Designer Toolbox.
        /// </summary>
        public static string LayoutToolboxFriendlyName
        {
            get
            {
                return "Auto Field";
            }
        }

        /// <summary>
        /// Each of the three templates is expanded by its own GetStringValue call, so a tag that
        /// rewrites the accumulated text, such as [upper], only sees text from its own template,
        /// not from the templates before it.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Description("The format used to generate the smart field content.")]
        public string TemplateFirst { get; set; }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Description("The format used to generate the smart field content, is added after TemplateFirst")]
        public string TemplateSecond { get; set; }

        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Description("The format used to generate the smart field content, is added after TemplateSecond")]
        public string TemplateThird { get; set; }

        /// <summary>
        /// Passed unchanged to the host to choose the connection string used by zalrefen tags; an
        /// empty value is passed on as well.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Description("When integrated with ZalreFen, the connection type to use (advanced configuration)")]
        public string ZalreFenConnectionType { get; set; }

        /// <summary>
        /// Read through GetContactFieldStringValue for the overwrite check, then resolved through
        /// ContactFieldGet to the descriptor whose Name is used as the key for the write.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("")]
        [System.ComponentModel.Description("The field name to populate.")]
        public string FieldName { get; set; }

        /// <summary>
        /// Stored in the button itself rather than in a field; the designer default of Generate
        /// matches the text InitializeComponent sets.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue("Generate")]
        [System.ComponentModel.Description("The text to display on the button.")]
        public string ButtonText
        {
            get
            {
                return this.btnCalculate.Text;
            }
            set
            {
                this.btnCalculate.Text = value;
            }
        }

        /// <summary>
        /// When false, field, first, last and firstofwords results are trimmed; for first, last and
        /// firstofwords the trim covers the whole returned string, including text built before the
        /// tag, while field tags trim only the looked-up value.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Description("Keep outer spaces when extracting text from fields.")]
        public bool PreserveOuterSpaces { get; set; }

        /// <summary>
        /// When false, RegexAlphaNumericClean strips everything but ASCII letters and digits,
        /// spaces included, so a Company value of Acme Co becomes AcmeCo.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Description("Allow Non AlphaNumeric Values when extracting text from fields.")]
        public bool AllowNonAlphaNumeric { get; set; }

        /// <summary>
        /// The replacement runs before the alphanumeric cleanup, so A&amp;B becomes ANB instead of
        /// losing the ampersand to the cleanup and becoming AB.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("Smart Field")]
        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Description("Replaces & with an N when extracting text from fields.")]
        public bool ReplaceAmpersandWithN { get; set; }

        /// <summary>
        /// Matches any single character outside A-Z, a-z and 0-9, so accented letters, spaces and
        /// punctuation are all removed; being static, one instance is shared by every control.
        /// </summary>
        public static System.Text.RegularExpressions.Regex RegexAlphaNumericClean = new Regex(@"[^a-zA-Z0-9]");

        #region Helper Methods

        /// <summary>
        /// Walks the template once, keeping literal text in newTemplate and collecting each
        /// bracketed tag in buffer. When a tag closes, the tag and the whole text so far go to
        /// GetStringReplacementValue, whose return value replaces newTemplate. Example:
        /// ab[Company][upper] with Company set to Acme &amp; Co and default flags gives abAcmeCo
        /// after the first tag and ABACMECO after the second. A null or blank template or a null
        /// contact gives an empty string.
        /// </summary>
        private string GetStringValue(Act.Framework.Contacts.Contact contact, string templateValue)
        {
            try
            {
                if (templateValue == null || contact == null)
                {
                    return string.Empty;
                }

                // Only the template as a whole is trimmed; spaces between tags are kept as literal
                // text.
                templateValue = templateValue.Trim();

                if (string.IsNullOrEmpty(templateValue))
                {
                    return string.Empty;
                }

                string newTemplate = string.Empty;
                bool inTag = false;
                List<char> buffer = new List<char>();
                string template = templateValue;

                // An unclosed tag at the end, as in ab[Comp, stays in the buffer and is appended
                // unchanged after the loop, giving ab[Comp.
                for (int x = 0; x < template.Length; x++)
                {
                    char c = template[x];

                    // Inside a tag a second [ is just collected, so tags do not nest; the first ]
                    // ends the tag.
                    if (inTag)
                    {
                        // record the character in the buffer
                        buffer.Add(c);

                        if (c == ']')
                        {
                            // we have finished a tag, replace with value
                            newTemplate = this.GetStringReplacementValue(newTemplate, contact, new string(buffer.ToArray()));
                            inTag = false;
                            buffer.Clear();
                        }
                    }
                    else
                    {
                        // Literal text gathered so far is flushed to newTemplate before the tag
                        // starts, so the tag handler receives it as currentValue; the [ itself is
                        // then added to the buffer, so each tag string passed on starts with [ and
                        // ends with ].
                        if (c == '[')
                        {
                            // started tag, record buffer
                            inTag = true;
                            newTemplate += new string(buffer.ToArray());
                            buffer.Clear();
                        }

                        // record the character in the buffer
                        buffer.Add(c);
                    }
                }

                // Save the leftover chars if any.
                if (buffer.Count > 0)
                {
                    // not closed tag, record buffer
                    newTemplate += new string(buffer.ToArray());
                    buffer.Clear();
                }

                // return the end result.
                return newTemplate;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true at once when a cached result succeeded. Otherwise it creates a new
        /// licensing object and validates; on failure it shows an error box and returns false. Any
        /// exception becomes an error box and false, so callers only need to stop on false.
        /// </summary>
        private bool IsActivated()
        {
            bool retVal = false;
            bool needsActivation = false;
            string message = string.Empty;

            try
            {
                // An activated product needs no further check.
                if (this.currentLicenseResult != null && this.currentLicenseResult.Success)
                {
                    return true;
                }

                // Create the Licensing class
                this.zalreFenLicensing = ZalreFenLicensing.CreateForCustom("SmartField");

                // Asks Licensing Engine to provide License status.
                this.currentLicenseResult = this.zalreFenLicensing.ValidateStandardOrSubscription(true);

                if (this.currentLicenseResult.Success == false)
                {
                    needsActivation = true;
                }

                if (needsActivation == true)
                {
                    message = string.Format("Product is not activated and trial has expired. Please activate before continuing. Reason: {0}", this.currentLicenseResult.Message);
                    MessageBox.Show(message, "Not Activated", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    retVal = false;
                }
                else
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                // Check if there is an exception thrown. If so, we show a message and exit.
                MessageBox.Show("Error while processing activation: " + ex.Message, "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Runs licence, configuration, contact, template expansion, overwrite check and write, in
        /// that order. Any exception along the way, including those thrown by tag handlers or the
        /// database lookup, ends in one shared error box, and errors raised before the write stop
        /// the click before the field is set.
        /// </summary>
        private void btnCalculate_Click(object sender, EventArgs e)
        {
            try
            {
                // step 0. validate that we are activated.
                if (!this.IsActivated())
                {
                    return;
                }

                // step 0.1. check the properties are populated
                if (string.IsNullOrEmpty(this.TemplateFirst) && string.IsNullOrEmpty(this.TemplateSecond) && string.IsNullOrEmpty(this.TemplateThird))
                {
                    MessageBox.Show("You must provide a template. Use the properties window for this control in the Layout Designer to configure the Template.", "Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                if (string.IsNullOrEmpty(this.FieldName))
                {
                    MessageBox.Show("You must provide a field name. Use the properties window for this control in the Layout Designer to configure the Field Name.", "Not Configured", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // step 1. get the contact
                var contact = this.GetContactFromBinding();
                // Thrown rather than shown here, so the shared catch below reports it.
                if (contact == null)
                {
                    throw new Exception("Unable to resolve contact");
                }

                // step 2. calculate the new value
                var result1 = this.GetStringValue(contact, this.TemplateFirst);
                var result2 = this.GetStringValue(contact, this.TemplateSecond);
                var result3 = this.GetStringValue(contact, this.TemplateThird);

                // Example: results AB, - and 42 give AB-42; an empty template adds nothing.
                var result = string.Format("{0}{1}{2}", result1, result2, result3);

                // Read before anything is written and used both for the confirmation prompt and
                // for the no-change check below.
                string valueNow = this.GetContactFieldStringValue(contact, this.FieldName);

                // If the field is not empty and the value is different...
                if (!string.IsNullOrEmpty(valueNow) && valueNow != result)
                {
                    // An empty current value is overwritten without asking. The prompt appears
                    // only for a different non-empty value, and its default button is No, so
                    // pressing Enter keeps the old value.
                    string confirmMessage = string.Format("{0} already has a value.\n\n  Old Value: {1}\n  New Value: {2}\n\nAre you sure you want to replace the value?\n", this.FieldName, valueNow, result);
                    var replace = MessageBox.Show(this, confirmMessage, "Replace Existing Value?", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);
                    var replaceValue = replace == DialogResult.Yes;

                    if (!replaceValue)
                    {
                        return;
                    }
                }

                // if the values are the same, then don't actually update.
                // step 3. update the contact
                if (valueNow != result)
                {
                    // Reached only when the value actually changes, so an identical result causes
                    // no field write and no Update call; the descriptor's Name, not FieldName as
                    // typed, becomes the key for the write.
                    MutableEntityFieldDescriptor field = this.ContactFieldGet(this.FieldName);
                    if (field == null)
                    {
                        throw new Exception("Unable to find the field: " + this.FieldName);
                    }

                    contact.Fields[field.Name, true] = result;
                    contact.Update();
                }
            }
            catch (Exception ex)
            {
                // One message covers every failure in the click, from a missing contact to
                // database errors, and the handler returns without rethrowing.
                MessageBox.Show("Error generating data, please check the template and try again. \n\nError: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// Parses a tag of the form name or name(arg, arg, ...) into a name and trimmed arguments,
        /// then dispatches on the lower-cased name. Every handler gets currentValue, the text built
        /// so far, and returns the full new text. Example: [first(3, Company)] gives the name first
        /// and the arguments 3 and Company; a name that is no known function is treated as a
        /// contact field name.
        /// </summary>
        private string GetStringReplacementValue(string currentValue, Act.Framework.Contacts.Contact contact, string tagValue)
        {
            // Generate Tag Type
            string result = string.Empty;
            List<string> subargs = new List<string>();

            List<char> buffer = new List<char>();
            bool inBracket = false;

            string savedTag = tagValue;
            // Trim removes every leading [ and trailing ], so [[x]] also becomes x.
            string tag = tagValue.Trim().Trim(new char[] { '[' }).Trim(new char[] { ']' }).Trim();

            // not a tag, keep it as it is.
            if (tag == savedTag)
            {
                // A tag passed in by GetStringValue always begins with [, which the trims remove,
                // so this branch applies only to other input; it returns the tag alone and drops
                // currentValue.
                return tag;
            }

            int index = 0;

            while (index < tag.Length)
            {
                char tagChar = tag[index];

                // we are not in a bracket.
                if (inBracket == false)
                {
                    // if this is the start of a bracket, then save the buffer
                    if (tagChar == '(')
                    {
                        // Text before ( becomes the function name, and later text is collected as
                        // arguments.
                        inBracket = true;
                        result = new string(buffer.ToArray()).Trim();
                        buffer.Clear();
                    }
                    else
                    {
                        // otherwise, save stuff in a buffer
                        buffer.Add(tagChar);
                    }
                }
                else
                {
                    // we are in a bracket

                    // if we hit the comma.
                    if (tagChar == ',')
                    {
                        // save to subargs and clear buffer
                        subargs.Add(new string(buffer.ToArray()).Trim());
                        // Commas split arguments, so no argument can contain a comma, and spaces
                        // around each argument are trimmed.
                        buffer.Clear();
                    }
                    else if (tagChar == ')')
                    {
                        // we are leaving the parameters.
                        // save to subargs and clear buffer
                        subargs.Add(new string(buffer.ToArray()).Trim());
                        buffer.Clear();
                        inBracket = false;
                        // Parsing stops at the first ), so anything after it inside the tag, as in
                        // first(3, Company)x, is ignored.
                        break;
                    }
                    else
                    {
                        // otherwise, save stuff in a buffer
                        buffer.Add(tagChar);
                    }
                }

                // next char.
                index++;
            }

            // we have leftover?
            if (buffer.Count > 0)
            {
                // Leftover text becomes the name; for a plain tag like Company this is the only
                // place result is set. In an unclosed call like first(3, Company the leftover
                // Company replaces first, so the tag is read as a field named Company, and 3 stays
                // as an unused argument.
                result = new string(buffer.ToArray()).Trim();
                buffer.Clear();
            }

            // Function names are matched without regard to case, but the default case passes the
            // field name with its original casing.
            string tagName = result.ToLower();

            switch (tagName)
            {
                case "zalrefen":
                    // Only the first argument is used, as the column name.
                    return GetAdvancedSQL(currentValue, contact, subargs);
                case "firstofwords":
                    {
                        var fow = GetFirstOfWordsValue(currentValue, contact, subargs);
                        if (!this.PreserveOuterSpaces)
                        {
                            fow = fow.Trim();
                        }
                        return fow;
                    }
                case "first":
                    {
                        var first = GetFirstValue(currentValue, contact, subargs);
                        if (!this.PreserveOuterSpaces)
                        {
                            first = first.Trim();
                        }
                        return first;
                    }
                case "last":
                    {
                        var last = GetLastValue(currentValue, contact, subargs);
                        if (!this.PreserveOuterSpaces)
                        {
                            last = last.Trim();
                        }
                        return last;
                    }
                // Pad and case tags need no contact; they rewrite the text built so far in this
                // template.
                case "padleft":
                    return GetPadLeftValue(currentValue, subargs);
                case "padright":
                    return GetPadRightValue(currentValue, subargs);
                case "upper":
                    return GetDirectUpperValue(currentValue);
                case "lower":
                    return GetDirectLowerValue(currentValue);
                case "proper":
                    return GetDirectProperValue(currentValue);
                default:
                    {
                        // For any other name, result is a contact field name. The value is
                        // trimmed, ampersands are replaced and non-alphanumerics removed according
                        // to the flags, in that order, and the outcome is appended to the text so
                        // far.
                        string answer = this.GetContactFieldStringValue(contact, result);
                        if (!this.PreserveOuterSpaces)
                        {
                            answer = answer.Trim();
                        }

                        if (!string.IsNullOrEmpty(answer) && this.ReplaceAmpersandWithN)
                        {
                            answer = answer.Replace("&", "N");
                        }

                        if (!string.IsNullOrEmpty(answer) && !this.AllowNonAlphaNumeric)
                        {
                            answer = RegexAlphaNumericClean.Replace(answer, "");
                        }

                        return currentValue + answer;
                    }
            }
        }

        #region Direct Values
        /// <summary>
        /// Arguments are length per word, field name and an optional word count that defaults to
        /// 10. With several words it takes up to lengthPerWord characters from each of the first
        /// numberOfWords words, so firstofwords(2, Company, 3) on Acme Widget Supply Co gives
        /// AcWiSu. A single word is cut to lengthPerWord times numberOfWords characters, which
        /// keeps all of Acme under a limit of 6. With fewer than two arguments nothing is appended.
        /// </summary>
        private string GetFirstOfWordsValue(string currentValue, Contact contact, List<string> subargs)
        {
            int lengthPerWord = 0;
            int numberOfWords = 10;
            int maxLength = 0;
            string[] wordArray;
            string returnValue = string.Empty;

            if (subargs.Count >= 2)
            {
                // int.TryParse writes 0 on failure, so an unreadable length yields empty pieces,
                // and an unreadable word count replaces the default 10 with 0.
                int.TryParse(subargs[0], out lengthPerWord);
                maxLength = lengthPerWord;

                if (subargs.Count >= 3)
                {
                    int.TryParse(subargs[2], out numberOfWords);
                    maxLength = lengthPerWord * numberOfWords;
                }

                string value = this.GetContactFieldStringValue(contact, subargs[1]);

                if (!string.IsNullOrEmpty(value))
                {
                    // split into words
                    wordArray = value.Split(' ');
                    // Splitting on single spaces gives empty entries for repeated spaces; they add
                    // nothing but still count toward numberOfWords.
                    bool onlyOneWord = wordArray.Length == 1;

                    if (onlyOneWord)
                    {
                        if (this.ReplaceAmpersandWithN)
                        {
                            wordArray[0] = wordArray[0].Replace("&", "N");
                        }

                        if (!this.AllowNonAlphaNumeric)
                        {
                            wordArray[0] = RegexAlphaNumericClean.Replace(wordArray[0], "");
                        }

                        // A negative length makes Substring throw, and the click handler reports
                        // the error.
                        returnValue = wordArray[0].Substring(0, Math.Min(maxLength, wordArray[0].Length));
                    }
                    else
                    {
                        // Concatenate words.
                        int length = Math.Min(numberOfWords, wordArray.Length);
                        // Cleanup happens word by word, so a word made only of punctuation, such
                        // as a lone &, becomes empty and is skipped.
                        for (int i = 0; i < length; i++)
                        {
                            string valueWord = wordArray[i];
                            if (!string.IsNullOrEmpty(valueWord) && this.ReplaceAmpersandWithN)
                            {
                                valueWord = valueWord.Replace("&", "N");
                            }

                            if (!string.IsNullOrEmpty(valueWord) && !this.AllowNonAlphaNumeric)
                            {
                                valueWord = RegexAlphaNumericClean.Replace(valueWord, "");
                            }

                            if (!string.IsNullOrEmpty(valueWord))
                            {
                                returnValue += valueWord.Substring(0, Math.Min(lengthPerWord, valueWord.Length));
                            }
                        }
                    }
                }
            }

            returnValue = currentValue + returnValue;
            return returnValue;
        }
     
        /// <summary>
        /// Arguments are a length and a field name. first(3, Company) on Acme &amp; Co with default
        /// flags cleans the value to AcmeCo and appends Acm. The whole field is cleaned before
        /// cutting, unlike firstofwords, which cleans each word separately.
        /// </summary>
        private string GetFirstValue(string currentValue, Contact contact, List<string> subargs)
        {
            int lengthPerWord = 0;
            string returnValue = string.Empty;

            if (subargs.Count >= 2)
            {
                int.TryParse(subargs[0], out lengthPerWord);

                string value = this.GetContactFieldStringValue(contact, subargs[1]);
                if (!string.IsNullOrEmpty(value) && this.ReplaceAmpersandWithN)
                {
                    value = value.Replace("&", "N");
                }

                if (!string.IsNullOrEmpty(value) && !this.AllowNonAlphaNumeric)
                {
                    value = RegexAlphaNumericClean.Replace(value, "");
                }

                if (!string.IsNullOrEmpty(value))
                {
                    returnValue = value.Substring(0, Math.Min(lengthPerWord, value.Length));
                }
            }

            returnValue = currentValue + returnValue;
            return returnValue;
        }

        /// <summary>
        /// Same arguments as first but keeps the end: last(3, Surname) on Smith reverses to htimS,
        /// takes hti and reverses back to ith.
        /// </summary>
        private string GetLastValue(string currentValue, Contact contact, List<string> subargs)
        {
            int lengthPerWord = 0;
            string returnValue = string.Empty;

            if (subargs.Count >= 2)
            {
                int.TryParse(subargs[0], out lengthPerWord);

                string value = this.GetContactFieldStringValue(contact, subargs[1]);

                if (!string.IsNullOrEmpty(value) && this.ReplaceAmpersandWithN)
                {
                    value = value.Replace("&", "N");
                }

                if (!string.IsNullOrEmpty(value) && !this.AllowNonAlphaNumeric)
                {
                    value = RegexAlphaNumericClean.Replace(value, "");
                }

                if (!string.IsNullOrEmpty(value))
                {
                    // take the characters from the end of the value.
                    value = new string(value.Reverse().ToArray());
                    returnValue = value.Substring(0, Math.Min(lengthPerWord, value.Length));

                    // now reverse it back.
                    returnValue = new string(returnValue.Reverse().ToArray());
                }
            }

            returnValue = currentValue + returnValue;
            return returnValue;
        }

        /// <summary>
        /// Pads the whole text so far to at least the given width: padleft(5, 0) after 42 gives
        /// 00042, and text already that long is unchanged. The pad character is the first character
        /// of the second argument; because arguments are trimmed, a space cannot be given, and an
        /// empty argument pads with the null character.
        /// </summary>
        private string GetPadLeftValue(string currentValue, List<string> subargs)
        {
            int lengthPerWord = 0;
            string returnValue = currentValue;

            if (subargs.Count >= 2)
            {
                int.TryParse(subargs[0], out lengthPerWord);

                char character = subargs[1].FirstOrDefault();

                if (currentValue.Length < lengthPerWord)
                {
                    returnValue = new string(character, lengthPerWord - currentValue.Length) + currentValue;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Mirror of padleft that appends the padding instead: padright(5, x) after 42 gives 42xxx.
        /// </summary>
        private string GetPadRightValue(string currentValue, List<string> subargs)
        {
            int lengthPerWord = 0;
            string returnValue = currentValue;

            if (subargs.Count >= 2)
            {
                int.TryParse(subargs[0], out lengthPerWord);

                char character = subargs[1].FirstOrDefault();

                if (currentValue.Length < lengthPerWord)
                {
                    returnValue = currentValue + new string(character, lengthPerWord - currentValue.Length);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Upper-cases the whole text built so far, using the current culture's rules.
        /// </summary>
        private string GetDirectUpperValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            return value.ToUpper();
        }

        /// <summary>
        /// Lower-cases the whole text built so far, using the current culture's rules.
        /// </summary>
        private string GetDirectLowerValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            return value.ToLower();
        }

        /// <summary>
        /// Lower-cases the whole text and then upper-cases only its first character, so hELLO wORLD
        /// becomes Hello world; later words are not capitalised.
        /// </summary>
        private string GetDirectProperValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            char[] chars = value.ToLower().ToArray();

            if (chars.Length != 0)
            {
                chars[0] = chars[0].ToString().ToUpper()[0];
                value = new string(chars);
            }

            return value;
        }

        /// <summary>
        /// Throws, rather than appending nothing, when the host reports the integration missing;
        /// otherwise it appends the single value read for the column named by the first argument,
        /// as in [zalrefen(Region)].
        /// </summary>
        private string GetAdvancedSQL(string currentValue, Contact contact, List<string> subargs)
        {
            string retVal = string.Empty;

            if (!this.IsZalreFenAvailable())
            {
                throw new Exception("Attempting to use ZalreFen Feature but ZalreFen is not loaded or unavailable. Please check that ZalreFen has been properly installed.");
            }

            retVal = this.ZalreFenCommand(subargs.FirstOrDefault());

            // append.
            currentValue += retVal;
            return currentValue;
        }

        #endregion Direct Values

        #endregion Helper Methods

        #region ZalreFen Methods
        /// <summary>
        /// Casts the immediate parent form to the host application type and asks the host for the
        /// connection string of the given type. Any exception gives an empty string, which then
        /// fails when ZalreFenCommand opens the connection and is reported as a database error.
        /// </summary>
        private string GetConnectionString(string connectionType)
        {
            try
            {
                var reflect = this.ParentForm as Act.UI.ActApplication;
                return ZalreFenHost.GetZalreFenConnectionString(reflect, connectionType);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike GetConnectionString, it uses the outermost form from
        /// GetParentFormInReflectedWorld; any exception, a missing parent form included, counts as
        /// unavailable.
        /// </summary>
        private bool IsZalreFenAvailable()
        {
            try
            {
                var reflect = this.GetParentFormInReflectedWorld() as Act.UI.ActApplication;
                return ZalreFenHost.IsZalreFenAvailable(reflect);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Follows ParentForm links up to the top-level form. With no parent form at all, the first
        /// access in the loop throws, and IsZalreFenAvailable turns that into false.
        /// </summary>
        private object GetParentFormInReflectedWorld()
        {
            var form = this.ParentForm;
            while (form.ParentForm != null)
            {
                form = form.ParentForm;
            }

            return form;
        }

        /// <summary>
        /// Reads one value, the named column of the first row of the v_SmartField view, as text. A
        /// blank name returns empty without touching the database, and every failure, connection
        /// errors included, is rethrown wrapped with a database message.
        /// </summary>
        private string ZalreFenCommand(string cmdText)
        {
            string returnValue = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(cmdText))
                {
                    return string.Empty;
                }

                string connectionString = GetConnectionString(this.ZalreFenConnectionType);

                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = new SqlConnection(connectionString);

                    try
                    {
                        command.Connection.Open();
                        // Line breaks are removed and each ] is doubled, so the name stays inside
                        // the bracket-quoted identifier in the query below.
                        string columnName = cmdText.Replace("\n", "").Replace("\r", "").Trim().Replace("]", "]]");
                        command.CommandText = string.Format("SELECT [{0}] FROM [dp3].[v_SmartField]", columnName);
                        returnValue = command.ExecuteScalar().ToString();
                    }
                    finally
                    {
                        // Closing in finally releases the connection even when the query throws;
                        // disposing the command does not close its connection.
                        command.Connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error Connecting To Database: " + ex.Message, ex);
            }

            return returnValue;
        }
        #endregion ZalreFen Methods

        #region Boiler Plate Code
        /// <summary>
        /// Releases the component container only on explicit disposal, then lets the base control
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the single button, docked to fill the 76 by 23 control, with Generate as its text
        /// and btnCalculate_Click attached to its Click event; ButtonText later overrides that
        /// text.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCalculate = new Button();
            base.SuspendLayout();
            this.btnCalculate.Location = new System.Drawing.Point(0, 0);
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.btnCalculate.Name = "btnCalculate";
            this.btnCalculate.TabIndex = 0;
            this.btnCalculate.UseVisualStyleBackColor = true;
            this.btnCalculate.Click += new EventHandler(this.btnCalculate_Click);
            this.btnCalculate.Dock = DockStyle.Fill;
            base.Size = new System.Drawing.Size(76, 23);
            this.btnCalculate.Size = new System.Drawing.Size(76, 23);
            this.btnCalculate.Text = "Generate";
            base.Controls.Add(this.btnCalculate);
            base.Name = "AutoField";
            base.ResumeLayout(false);

        }
        #endregion Boiler Plate Code
    }
}
