/*
 * Managed view over a native D20Choice. Properties read fields of the choice and of its
 * InternalRule at fixed byte offsets, and the actions pass the raw pointer, usually with the
 * caller's workspace, to Module1 functions. The object keeps no state but that pointer, so it is
 * usable only while the native choice exists.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace D20RulesEngine
{
    public partial class M_D20Choice
    {
        /// <summary>
        /// Only ChosenLost checks this pointer for null; the other readers dereference it directly.
        /// </summary>
        public unsafe D20Choice* wrapped;

        public unsafe M_D20Choice(D20Choice* _wrapped)
        {
            wrapped = _wrapped;
        }

        public unsafe InternalRule* rule
        {
            get
            {
                InternalRule* result;
                // The rule pointer is at offset 600 of the choice; comment, prepare and type all
                // read through it.
                result = *(InternalRule**)((byte*)wrapped + 600);
                return result;
            }
        }

        public unsafe String comment
        {
            get
            {
                string result;
                // Missing text gives an empty string here, whereas prepare gives null in the same
                // case.
                if (Module1.GetStrText((StringTableStr*)((byte*)rule + 8)) == null)
                    result = "";
                else
                    result = new String(Module1.GetStrText((StringTableStr*)((byte*)rule + 8)));
                return result;
            }
        }

        public unsafe uint lose_count
        {
            // The stored signed int is reinterpreted, so a stored -1 comes back as 4294967295.
            get { return (uint)*(int*)((byte*)wrapped + 48); }
        }

        public unsafe CharElement* ChosenLost()
        {
            CharElement* result;
            // A null choice yields null instead of being dereferenced.
            if (wrapped != null)
                result = *(CharElement**)((byte*)wrapped + 56);
            else
                result = null;
            return result;
        }

        public unsafe void ChooseToLose(D20Workspace ws, RulesElement* elem)
        {
            Module1.LoseChoiceElement(wrapped, ws, elem);
        }

        public unsafe bool optional
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return *(byte*)((byte*)wrapped + 16) != 0; }
        }

        public unsafe bool existing
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return *(byte*)((byte*)wrapped + 24) != 0; }
        }

        public unsafe String prepare
        {
            get
            {
                // The prepare text handle sits at offset 1732 of the rule.
                char* nextString = Module1.GetStrText((StringTableStr*)((byte*)rule + 1732));
                return nextString != null ? new String(nextString) : null;
            }
        }

        public unsafe CharElement* parent
        {
            get
            {
                CharElement* result;
                // The parent is read from offset 12 of the choice, a different field from chelem
                // at 596.
                result = *(CharElement**)((byte*)wrapped + 12);
                return result;
            }
        }

        public unsafe D20Type* type
        {
            get { return *(D20Type**)((byte*)rule + 16); }
        }

        public unsafe String type_english
        {
            get
            {
                string result;
                D20Type* type = this.type;
                // With no type the name is empty; otherwise it is the char pointer at offset 12 of
                // the D20Type.
                if (type == null)
                    result = "";
                else
                    result = new String(*(char**)((byte*)type + 12));
                return result;
            }
        }

        /// <summary>
        /// The three Choose overloads select by text, by element or by index, each through an
        /// overload of Module1.UpdateChoiceElement.
        /// </summary>
        public unsafe void Choose(D20Workspace ws, String m_str)
        {
            Module1.UpdateChoiceElement(wrapped, ws, m_str);
        }

        public unsafe void Choose(D20Workspace ws, RulesElement* elem)
        {
            Module1.UpdateChoiceElement(wrapped, ws, elem);
        }

        public unsafe void Choose(D20Workspace ws, int index)
        {
            Module1.UpdateChoiceElement(wrapped, ws, index);
        }

        public unsafe RulesElement* ChooseCustom(D20Workspace ws, String name, String url)
        {
            return Module1.ChooseCustomElement(wrapped, ws, name, url);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool AutoComplete(D20Workspace ws)
        {
            return Module1.AutoCompleteChoice(wrapped, ws);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool PerPageAutoComplete(D20Workspace ws)
        {
            return Module1.PerPageAutoCompleteChoice(wrapped, ws);
        }

        public unsafe RulesElement* ChosenElement()
        {
            return Module1.GetChosenElement(wrapped);
        }

        public unsafe CharLevel* Level()
        {
            return Module1.GetChoiceLevel(wrapped);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Selected(uint index)
        {
            return Module1.IsChoiceSelected(wrapped, index);
        }

       [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Legal(uint index)
        {
            return Module1.IsChoiceLegal(wrapped, index);
        }

        public unsafe String LegalExplanation(D20Workspace ws, uint index)
        {
            // Wraps the native explanation for the given option index in a new string.
            return new String(Module1.GetIllegalExplanation(wrapped, ws, index));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsLegalChoice(D20Workspace ws)
        {
            return Module1.IsChoiceValid(wrapped, ws);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsChoiceMade(D20Workspace ws)
        {
            // Only the workspace's character is passed on, so this gives the same answer as the
            // D20Character overload.
            return Module1.IsChoiceMade(wrapped, ws.character);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsChoiceMade(D20Character* character)
        {
            return Module1.IsChoiceMade(wrapped, character);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsUserEdit(D20Workspace ws)
        {
            return Module1.IsChoiceUserEdit(wrapped, ws);
        }

       [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Remove(D20Workspace ws)
        {
            return Module1.RemoveUserEdit(wrapped, ws);
        }

        public unsafe String Category()
        {
            // Category is read from the choice itself at offset 592, not from the rule.
            return new String(Module1.GetStrText((StringTableStr*)((byte*)wrapped + 592)));
        }

        public unsafe CharElement* chelem()
        {
            CharElement* result;

            // The element pointer is at offset 596 of the choice.
            result = *(CharElement**)((byte*)wrapped + 596);
            return result;
        }
    }
}
