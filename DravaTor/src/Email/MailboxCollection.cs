using System;
using System.Collections;
using System.Text;

namespace DravaTor.Email {
	/// <summary>
	/// Collection of DravaTor.Email.Mailbox objects.
	/// </summary>
    public class MailboxCollection : CollectionBase {
        /// <summary>
        /// Initializes a new instance of the MailboxCollection class.
        /// </summary>
        /// <param name="value">Mailbox list containing collection items.</param>
        public MailboxCollection(string value) {
            // A null or empty list yields an empty collection.
            if (value == null || value.Length == 0) return;

            value = value.Trim().Replace(';', ','); // semicolon delimiter is also valid

            int startIndex = 0;
            while (true) {
                // When no quote follows startIndex, quoteBegin is -1, so quoteEnd is searched from
                // the start. No comma can fall in that range, so the comma is treated as a
                // separator. An unclosed quote gives quoteEnd -1 and does not protect its commas
                // either.
                int quoteBegin = value.IndexOf('"', startIndex);
                int quoteEnd = value.IndexOf('"', quoteBegin + 1);
                int comma = value.IndexOf(',', startIndex);
                if (comma == -1) break;
                // A comma between a quote pair belongs to a display name. Scanning resumes after
                // the closing quote. For example, in "\"Doe, J\" <a@b>, c@d" the comma at 5 lies
                // within quotes 0..8, so the split happens at the comma at 15.
                if (comma >= quoteBegin && comma <= quoteEnd) {
                    startIndex = quoteEnd + 1;
                } else {
                    // Each entry is cut from the front of the remaining text, so the indexes
                    // restart at zero against the shortened string.
                    this.Add(new Mailbox(value.Substring(0, comma)));
                    value = value.Substring(comma + 1);
                    startIndex = 0;
                }
            }

            // The text after the last separator is always added, even when it is empty, as after a
            // trailing comma. The cleanup loop below removes such entries.
            this.Add(new Mailbox(value));
            for (int i = 0; i < Count; i++) {
                // remove invalid entries
                if (this[i].EmailAddress.Length == 0) {
                    // Stepping i back revisits the item that shifted into this slot, so adjacent
                    // empty entries are all removed.
                    this.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Appends a Mailbox to the end of this collection.
        /// </summary>
        /// <param name="mailbox">The Mailbox to be appended to the end of this collection. Can be null.</param>
        public int Add(Mailbox mailbox) {
            return List.Add(mailbox);
        }

        /// <summary>
        /// Appends each Mailbox of the specified MailboxCollection to the end of this collection.
        /// </summary>
        /// <param name="collection">The MailboxCollection to be appended to the end of this collection.</param>
        public int Add(MailboxCollection collection) {
            foreach (Mailbox mailbox in collection) {
                List.Add(mailbox);
            }
            // Unlike the other Add overloads, this returns the new count rather than the index of
            // an added item.
            return List.Count;
        }

        /// <summary>
        /// Creates a Mailbox with the specified email address and appends it to the end of this collection.
        /// </summary>
        /// <param name="emailAddress">The email address of the Mailbox object to be appended in this collection. Can be null.</param>
        public int Add(string emailAddress) {
            return Add(new Mailbox(emailAddress));
        }

        /// <summary>
        /// Creates a Mailbox with the specified email address and display name and appends it to the end of this collection.
        /// </summary>
        /// <param name="emailAddress">The email address of the Mailbox object to be appended in this collection.</param>
        /// <param name="name">The display name of the Mailbox object to be appended in this collection.</param>
        public int Add(string emailAddress, string name) {
            return Add(new Mailbox(emailAddress, name));
        }

        /// <summary>
        /// Indicates whether or not the specified Mailbox object is located in the MailboxCollection.
        /// </summary>
        public bool Contains(Mailbox mailbox) {
            return List.Contains(mailbox);
        }

        /// <summary>
        /// Copies the elements of the MailboxCollection to an array, starting at a particular index.
        /// </summary>
        /// <param name="mailbox">The destination array.</param>
        /// <param name="index">The zero-based index in array at which copying begins.</param>
        public void CopyTo(Mailbox[] mailbox, int index) {
            List.CopyTo(mailbox, index);
        }

        /// <summary>
        /// Returns the zero-based index of the specified Mailbox.
        /// </summary>
        /// <param name="mailbox">The Mailbox object whose index is to be returned. Mailbox can be null.</param>
        public int IndexOf(Mailbox mailbox) {
            return List.IndexOf(mailbox);
        }

        /// <summary>
        /// Inserts a Mailbox object into the MailboxCollection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which the specified Mailbox object should be inserted.</param>
        /// <param name="mailbox">The Mailbox object to insert.</param>
        public void Insert(int index, Mailbox mailbox) {
            List.Insert(index, mailbox);
        }


        /// <summary>
        /// Removes the specified Mailbox from the MailboxCollection.
        /// </summary>
        /// <param name="mailbox">The Mailbox object to remove. Mailbox can be null.</param>
        public void Remove(Mailbox mailbox) {
            List.Remove(mailbox);
        }

        /// <summary>
        /// Gets or sets the Mailbox at the specified index.
        /// </summary>
        public Mailbox this[int index] {
            get {
                return (Mailbox) List[index];
            }
            set {
                List[index] = value;
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString() {
            StringBuilder value = new StringBuilder();
            for (int i = 0; i < List.Count; i++) {
                if (i != 0) {
                    value.Append(", ");
                }
                // Each entry is printed through its own ToString. A null entry contributes no
                // text, though its ", " separator is still written.
                value.Append(List[i]);
            }
            return value.ToString();
        }

    }
}
