/*
 * Keeps a group's ordinary joints together with a pool of contact joints that is reused from step
 * to step. GetNewContact hands out pooled contacts in order, and EmptyContacts releases every
 * contact handed out since the last call. ForAllJoints and Enable visit the ordinary joints first
 * and then only the contacts now in use.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Ode.Joints
{
    public class JointGroup
    {
        public JointGroup() {
            joints = new List<Joint>();
            contactGeoms = new ContactGeomList(16);
            contacts = new List<Contact>();
        }
        public List<Joint> joints;
        public ContactGeomList contactGeoms;
        internal List<Contact> contacts;    // pool; contacts[0 .. cur) are this step's contacts
        int cur;

        public int Cur => cur;

        /// <summary>
        /// The pool grows only when every pooled contact is in use. Contact i is paired with
        /// contactGeoms[i], so contact and contact-geom indices stay aligned.
        /// </summary>
        public Contact GetNewContact() {
            if (cur == contacts.Count)
                contacts.Add(new Contact(null, this));
            Contact c = contacts[cur];
            c.group = this;
            c.enabled = true;
            c.contactGeom = contactGeoms[cur];
            cur++;
            return c;
        }

        /// <summary>
        /// Contacts are detached in reverse order of issue and lose their world, but the objects
        /// stay pooled for the next GetNewContact.
        /// </summary>
        public void EmptyContacts() {
            for (int i = cur - 1; i >= 0; i--) {
                Contact c = contacts[i];
                c.Detach();
                c.world = null;
            }
            cur = 0;
        }

        public void ForAllJoints(Action<Joint> action) {
            for (int i = 0; i < joints.Count; i++)
                action(joints[i]);
            for (int i = 0; i < cur; i++)
                action(contacts[i]);
        }

        public void Enable(bool enabled) {
            for (int i = 0; i < joints.Count; i++)
                joints[i].enabled = enabled;
            for (int i = 0; i < cur; i++)
                contacts[i].enabled = enabled;
        }
    }
}
