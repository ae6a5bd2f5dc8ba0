/*
 * Supports a character record. It releases strings held in records, tears down elements and
 * levels, finds levels and level flags, and writes tag-and-attribute text through D20CharIO. Most
 * of the code drives doubly linked lists for five node kinds: strings, stat additions, element
 * links, stat links and character stats. Each list is a ring around a head node that holds no
 * value: begin is the head's m_left link and end is the head itself. Iterators are built through
 * base, core and root layers and bound to their list's container record. Value reads, increments
 * and comparisons check that binding and report the head node or a container mismatch to
 * _invalid_parameter_noinfo.
 */
using std;
using System;
using D20RulesEngine;

internal partial class Module1
{
	/// <summary>
	/// Releases every string held by the record and returns the same pointer so calls can be
	/// chained. The first release casts the record itself, so it relies on a string being the
	/// record's first field.
	/// </summary>
	internal unsafe static SharedStatAdd* ResetSharedStatAddition(SharedStatAdd* c)
	{
		ReleaseString((StringTableStr*)c);
		// Each string is released in place through its address, so the record's own storage is not
		// freed here and stays with the caller.
		ReleaseString(&c->m_appliesto);
		ReleaseString(&c->m_description);
		ReleaseString(&c->m_bonustype);
		ReleaseString(&c->m_requires);
		ReleaseString(&c->m_wearing);
		ReleaseString(&c->m_notwearing);
		return c;
	}

	/// <summary>
	/// Zeroes 31 bytes of the stat in place, from byte offset 60 through 90 counted from the start
	/// of the record; every other byte is left untouched.
	/// </summary>
	internal unsafe static void ClearStatBuffer(D20Stat* c)
	{
		uint i = 0u;
		// Trace: i runs from 0 to 30, so the last write lands at offset 30 + 60 = 90; the record
		// must span at least 91 bytes for every write to stay inside it.
		while (i < 31)
		{
			*((sbyte*)c + (nint)i + 60L) = 0;
			++i;
		}
	}

	/// <summary>
	/// A null element is never flagged. With a level the answer comes from the element's own mask;
	/// without one, every level of the character is asked.
	/// </summary>
	internal unsafe static bool HasCharLevelFlag(D20Character* character, RulesElement* elem, CharLevel* level)
	{
		if (elem == null)
		{
			return false;
		}
		if (level == null)
		{
			// No level asks whether the element is held at any level of the character.
			for (level = character->mCharLevels; level != null; level = level->mNextLevel)
			{
				// The walk stops at the first level whose flag is set; a character whose
				// mCharLevels is null gives false without any check.
				if (IsRulesElementLevelFlagSet(elem, (uint)level->mLevelNum))
				{
					return true;
				}
			}
			return false;
		}
		// Each level number picks one bit of the mask: for level 3 the test is mLevelMask & 8,
		// since 1 << 3 is 8.
		return (elem->mLevelMask & (1 << level->mLevelNum)) != 0;
	}

	/// <summary>
	/// Returns the first level in mCharLevels whose mLevelNum equals the number parsed from text,
	/// or null when none matches or the list is empty.
	/// </summary>
	internal unsafe static CharLevel* FindCharLevelByValue(D20Workspace ws, char* text)
	{
		// _wtoi returns 0 for text with no leading digits, so such text looks up level number 0.
		// Text "12" finds the level whose mLevelNum is 12.
		int classid = _wtoi(text);
		CharLevel* nextLevel = ws.character->mCharLevels;
		CharLevel* ret;
		while (true)
		{
			if (nextLevel != null)
			{
				if (nextLevel->mLevelNum == classid)
				{
					ret = nextLevel;
					break;
				}
				nextLevel = nextLevel->mNextLevel;
				continue;
			}
			ret = null;
			break;
		}
		return ret;
	}

	/// <summary>
	/// Releases the single string held by the link and hands back the same pointer, as
	/// ResetSharedStatAddition does.
	/// </summary>
	internal unsafe static CharElemUpdateLink* ResetElementUpdateLink(CharElemUpdateLink* c)
	{
		ReleaseString(&c->m_string);
		return c;
	}

	/// <summary>
	/// Always destroys the element's contents; bit 0 of d decides whether its storage is freed too.
	/// d = 1 destroys and frees, d = 0 only destroys, leaving the memory to its owner.
	/// </summary>
	internal unsafe static void* DestroyCharElement(CharElement* c, uint d)
	{
		DestructCharElement(c);
		if ((d & 1u) != 0)
		{
			delete(c);
		}
		// The pointer comes back whether or not it was freed; after a call with bit 0 set it must
		// not be dereferenced.
		return c;
	}

	/// <summary>
	/// Same scheme as DestroyCharElement: contents always destroyed, storage freed only when bit 0
	/// of d is set.
	/// </summary>
	internal unsafe static void* DestroyCharLevel(CharLevel* c, uint d)
	{
		DestructCharLevel(c);
		if ((d & 1u) != 0)
		{
			delete(c);
		}
		return c;
	}

	/// <summary>
	/// Writes "&lt;", the tag and a space, leaving the tag open for attributes. The &amp;&amp;
	/// chain stops at the first failed write, and false is returned.
	/// </summary>
	internal unsafe static bool WriteTagOpen(D20CharIO io, char* tag)
	{
		if (io.WriteChar('<') && io.Write(tag))
		{
			return io.WriteChar(' ');
		}
		return false;
	}

	/// <summary>
	/// Unlike WriteTagOpen, closes the tag at once, writing "&lt;tag&gt;" with nothing after it.
	/// </summary>
	internal unsafe static bool WriteStartTag(D20CharIO io, char* tag)
	{
		if (io.WriteChar('<') && io.Write(tag))
		{
			return io.WriteChar('>');
		}
		return false;
	}

	internal static bool WriteNewLine(D20CharIO io)
	{
		return io.WriteChar('\n');
	}

	/// <summary>
	/// The string is pinned so its characters can be passed as a pointer; that pointer is valid
	/// only inside the fixed block.
	/// </summary>
	internal unsafe static bool WriteTagOpen(D20CharIO io, string tag)
	{
		fixed (char* chars = tag)
		{
			return WriteTagOpen(io, chars);
		}
	}

	internal unsafe static bool WriteString(D20CharIO io, string text)
	{
		fixed (char* chars = text)
		{
			return io.Write(chars);
		}
	}

	/// <summary>
	/// Two spaces a step of indent, the text, and a new line.
	/// </summary>
	internal static bool WriteLine(D20CharIO io, int indent, string text)
	{
		// For indent 2 this writes four spaces, the text and "\n". The new line is written only if
		// the text succeeded, and a negative indent makes the string constructor throw.
		return WriteString(io, new string(' ', indent * 2) + text) && WriteNewLine(io);
	}

	internal static string EscapeXml(string text)
	{
		// "&" must be replaced first. Done later, it would turn the "&lt;" made from "<" into
		// "&amp;lt;". Apostrophes stay as they are; WriteAttribute puts values in double quotes.
		return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
	}

	/// <summary>
	/// Writes name="value" and a space after an open tag; a null or empty value writes nothing.
	/// </summary>
	internal static bool WriteAttribute(D20CharIO io, string name, string value)
	{
		// A null or empty value counts as success. Only the value is escaped, not the name: ("id",
		// "a<b") writes id="a&lt;b" followed by a space.
		return string.IsNullOrEmpty(value) || WriteString(io, name + "=\"" + EscapeXml(value) + "\" ");
	}

	/// <summary>
	/// A tag with no content on a line of its own: its attributes are name and value pairs.
	/// </summary>
	internal static bool WriteEmptyTag(D20CharIO io, int indent, string tag, params string[] attributes)
	{
		// The indentation goes first, then "<" and the tag with its trailing space.
		bool ok = WriteString(io, new string(' ', indent * 2)) && WriteTagOpen(io, tag);
		// Attributes are read in pairs. With an odd count the last entry has no partner and is
		// skipped: five entries give pairs 0-1 and 2-3, and entry 4 is dropped.
		for (int i = 0; i + 1 < attributes.Length; i += 2)
		{
			// Once a write fails, ok stays false and && skips every later write, so nothing more
			// reaches io.
			ok = ok && WriteAttribute(io, attributes[i], attributes[i + 1]);
		}
		// WriteTagOpen and WriteAttribute each leave a trailing space. Indent 1, tag "x" and the
		// pair ("a", "1") give `  <x a="1" />` and a new line.
		return ok && WriteLine(io, 0, "/>");
	}

	/// <summary>
	/// Writes the loot's base element and then its enchantment, both at the same indent with the
	/// same flags. A null loot counts as success with nothing written.
	/// </summary>
	internal unsafe static bool WriteLoot(D20Workspace ws, CharLoot* loot, int indent, D20CharIO io, bool writefields)
	{
		if (loot == null)
		{
			return true;
		}
		// flags is 4, or 5 when writefields is set; WriteElement gives the bits their meaning.
		int flags = 4;
		if (writefields)
		{
			flags |= 1;
		}
		// A failed base write returns at once, so the enchantment is not written either.
		if (!WriteElement(ws, loot->base_elem, 0, io, indent, flags))
		{
			return false;
		}
		// A zero second loot type means there is none. An enchantment without a rules element
		// is skipped silently, not reported as a failure.
		if (loot->enchant_elem != null)
		{
			CharElement* lootEntity = ElementWithRules(loot->enchant_elem);
			if (lootEntity != null && !WriteElement(ws, loot->enchant_elem, 0, io, indent, flags))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// The begin iterator sits on the node after the head, reached through the head's m_left link.
	/// ClearListNodes points that link back at the head, so on an empty list begin and end land on
	/// the same node.
	/// </summary>
	internal unsafe static ListIterator* GetListBeginIterator(ListContainer* c, ListIterator* d)
	{
		ConstructListIterator(d, *GetStringNodeNext(c->m_headnode), c);
		return d;
	}

	/// <summary>
	/// The end iterator sits on the head itself, which holds no value; value reads and increments
	/// on it are reported as invalid.
	/// </summary>
	internal unsafe static ListIterator* GetListEndIterator(ListContainer* c, ListIterator* d)
	{
		ConstructListIterator(d, c->m_headnode, c);
		return d;
	}

	/// <summary>
	/// Same rule as GetListBeginIterator: the iterator starts on the first real node, or on the
	/// sentinel when the list is empty.
	/// </summary>
	internal unsafe static StatAdditionIterator* GetStatAdditionBeginIterator(StatAdditionList* c, StatAdditionIterator* d)
	{
		ConstructStatAdditionIterator(d, *GetStatAdditionNodeNext(c->m_headnode), c);
		return d;
	}

	internal unsafe static StatAdditionIterator* GetStatAdditionEndIterator(StatAdditionList* c, StatAdditionIterator* d)
	{
		ConstructStatAdditionIterator(d, c->m_headnode, c);
		return d;
	}

	/// <summary>
	/// This overload leaves m_ptnode null and binds no container, unlike the overload that takes a
	/// node and a list.
	/// </summary>
	internal unsafe static ListIterator* ConstructListIterator(ListIterator* c)
	{
		ConstructListIteratorBase((ListIteratorBase*)c);
		return c;
	}

	/// <summary>
	/// The ListIterator pointer is read as its base, which relies on the base sitting at the start
	/// of the iterator.
	/// </summary>
	internal unsafe static StringTableStr* GetListNodeValue(ListIterator* c)
	{
		return GetListIteratorValue((ListIteratorBase*)c);
	}

	/// <summary>
	/// Built on ListIteratorEqual, so it makes the same container checks before comparing.
	/// </summary>
	internal unsafe static bool ListIteratorNotEqual(ListIteratorBase* c, ListIteratorBase* _Right)
	{
		return ListIteratorEqual(c, _Right) == false;
	}

	internal unsafe static ElementLinkIterator* GetElementLinkBeginIterator(ElementLinkList* c, ElementLinkIterator* d)
	{
		// The same begin rule as the string list: the head's m_left link, which is the head itself
		// when the list is empty.
		ConstructElementLinkIterator(d, *GetElementLinkNodeNext(c->m_headnode), c);
		return d;
	}

	internal unsafe static ElementLinkIterator* GetElementLinkEndIterator(ElementLinkList* c, ElementLinkIterator* d)
	{
		ConstructElementLinkIterator(d, c->m_headnode, c);
		return d;
	}

	internal unsafe static ElementLinkIterator* ConstructElementLinkIterator(ElementLinkIterator* c)
	{
		ConstructElementLinkIteratorBase((ElementLinkIteratorBase*)c);
		return c;
	}

	/// <summary>
	/// Returns the address of the stored pointer, not the link itself, so a caller can read or
	/// replace the stored CharElemLink* in place.
	/// </summary>
	internal unsafe static CharElemLink** GetElementLinkValue(ElementLinkIterator* c)
	{
		return GetElementLinkIteratorValue((ElementLinkIteratorBase*)c);
	}

	internal unsafe static bool ElementLinkIteratorNotEqual(ElementLinkIteratorBase* c, ElementLinkIteratorBase* _Right)
	{
		return ElementLinkIteratorEqual(c, _Right) == false;
	}

	internal unsafe static StatLinkIterator* GetStatLinkBeginIterator(StatLinkList* c, StatLinkIterator* d)
	{
		ConstructStatLinkIterator(d, *GetStatLinkNodeNext(c->m_headnode), c);
		return d;
	}

	internal unsafe static StatLinkIterator* GetStatLinkEndIterator(StatLinkList* c, StatLinkIterator* d)
	{
		ConstructStatLinkIterator(d, c->m_headnode, c);
		return d;
	}

	internal unsafe static StatLinkIterator* ConstructStatLinkIterator(StatLinkIterator* c)
	{
		ConstructStatLinkIteratorBase((StatLinkIteratorBase*)c);
		return c;
	}

	/// <summary>
	/// As with element links, the result is the address of the stored CharStatLink*, so it can be
	/// replaced in place.
	/// </summary>
	internal unsafe static CharStatLink** GetStatLinkValue(StatLinkIterator* c)
	{
		return GetStatLinkIteratorValue((StatLinkIteratorBase*)c);
	}

	internal unsafe static bool StatLinkIteratorNotEqual(StatLinkIteratorBase* c, StatLinkIteratorBase* _Right)
	{
		return StatLinkIteratorEqual(c, _Right) == false;
	}

	internal unsafe static CharacterStatIterator* GetCharacterStatBeginIterator(CharacterStatList* c, CharacterStatIterator* d)
	{
		ConstructCharacterStatIterator(d, *GetCharacterStatNodeNext(c->m_headnode), c);
		return d;
	}

	internal unsafe static CharacterStatIterator* GetCharacterStatEndIterator(CharacterStatList* c, CharacterStatIterator* d)
	{
		ConstructCharacterStatIterator(d, c->m_headnode, c);
		return d;
	}

	internal unsafe static CharacterStatIterator* ConstructCharacterStatIterator(CharacterStatIterator* c)
	{
		ConstructCharacterStatIteratorBase((CharacterStatIteratorBase*)c);
		return c;
	}

	internal unsafe static D20Stat** GetCharacterStatValue(CharacterStatIterator* c)
	{
		return GetCharacterStatIteratorValue((CharacterStatIteratorBase*)c);
	}

	internal unsafe static bool CharacterStatIteratorNotEqual(CharacterStatIteratorBase* c, CharacterStatIteratorBase* _Right)
	{
		return CharacterStatIteratorEqual(c, _Right) == false;
	}

	internal unsafe static StatAdditionIterator* ConstructStatAdditionIterator(StatAdditionIterator* c)
	{
		ConstructStatAdditionIteratorBase((StatAdditionIteratorBase*)c);
		return c;
	}

	internal unsafe static D20StatAdd** GetStatAdditionValue(StatAdditionIterator* c)
	{
		return GetStatAdditionIteratorValue((StatAdditionIteratorBase*)c);
	}

	internal unsafe static bool StatAdditionIteratorNotEqual(StatAdditionIteratorBase* c, StatAdditionIteratorBase* _Right)
	{
		return StatAdditionIteratorEqual(c, _Right) == false;
	}

	/// <summary>
	/// Destroying a list value passes down casts: value, node storage, node host, allocator holder.
	/// No layer adds work of its own, so everything happens in DestroyListAllocatorHolder; each
	/// cast relies on the layers starting at the same address.
	/// </summary>
	internal unsafe static void DestroyListValue(std.ListValue* c)
	{
		DestroyListNodeStorage((std.ListNodeStorage*)c);
	}

	/// <summary>
	/// The stat addition chain passes down the same layers and ends in the list's allocator holder.
	/// </summary>
	internal unsafe static void DestroyStatAdditionValue(std.StatAdditionValue* c)
	{
		DestroyStatAdditionNodeStorage((std.StatAdditionNodeStorage*)c);
	}

	internal unsafe static void DestroyListNodeStorage(std.ListNodeStorage* c)
	{
		DestroyListNodeHost((std.ListNodeHost*)c);
	}

	internal unsafe static void DestroyStatAdditionNodeStorage(std.StatAdditionNodeStorage* c)
	{
		DestroyStatAdditionNodeHost((std.StatAdditionNodeHost*)c);
	}

	internal unsafe static void DestroyListNodeHost(std.ListNodeHost* c)
	{
		DestroyListAllocatorHolder((std.ListAllocatorHolder*)c);
	}

	internal unsafe static void DestroyStatAdditionNodeHost(std.StatAdditionNodeHost* c)
	{
		DestroyStatAdditionAllocatorHolder((std.StatAdditionAllocatorHolder*)c);
	}

	/// <summary>
	/// The last step of every container's destructor: the record that iterators reach the
	/// container through is freed.
	/// </summary>
	internal unsafe static void DestroyListAllocatorHolder(std.ListAllocatorHolder* c)
	{
		// The container record m_ownedaux is deleted first, and then the container base is
		// released.
		FreeContainerAux(&c->m_alaux, c->m_ownedaux, 1u);
		ReleaseContainerBase((std._Container_base_aux*)c);
	}

	internal unsafe static void DestroyStatAdditionAllocatorHolder(std.StatAdditionAllocatorHolder* c)
	{
		// The stat addition holder is treated as a list holder, so both must lay out m_alaux and
		// m_ownedaux the same way.
		DestroyListAllocatorHolder((std.ListAllocatorHolder*)c);
	}

	/// <summary>
	/// The forward link of a node is stored in m_left. Begin, clearing and increment all follow
	/// m_left.
	/// </summary>
	internal unsafe static std.ListNodeHost._Node** GetStringNodeNext(std.ListNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_left;
	}

	internal unsafe static void ClearListContainer(ListContainer* c)
	{
		// Order matters. The real nodes are freed first, while the head is still there to stop the
		// walk. Then the head's two link slots are destroyed, and the head itself is freed last.
		ClearListNodes(c);
		DestroyListNodes(&c->m_alptr, GetStringNodeNext(c->m_headnode));
		DestroyListNodes(&c->m_alptr, GetStringNodePrevious(c->m_headnode));
		FreeListNode(&c->m_alnode, c->m_headnode, 1u);
		// After this the list has no head. The begin, end and clear helpers all read through
		// m_headnode, so none of them may be used on this container until a head is set again.
		c->m_headnode = null;
	}

	internal unsafe static std.StatAdditionBase* AsStatAdditionBase(std.StatAdditionBase* _Left)
	{
		return _Left;
	}

	internal unsafe static std.StatAdditionNodeHost._Node** GetStatAdditionNodeNext(std.StatAdditionNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_left;
	}

	internal unsafe static void ClearStatAdditionList(StatAdditionList* c)
	{
		// Same order as ClearListContainer: real nodes, then the head's link slots, then the head.
		ClearStatAdditionNodes(c);
		DestroyStatAdditionNodes(&c->m_alptr, GetStatAdditionNodeNext(c->m_headnode));
		DestroyStatAdditionNodes(&c->m_alptr, GetStatAdditionNodePrevious(c->m_headnode));
		FreeStatAdditionNode(&c->m_alnode, c->m_headnode, 1u);
		c->m_headnode = null;
	}

	internal unsafe static std.ListBase* AsListBase(std.ListBase* _Left)
	{
		return _Left;
	}

	internal unsafe static ListIterator* ConstructListIterator(ListIterator* c, std.ListNodeHost._Node* _Pnode, ListContainer* _Plist)
	{
		ConstructListIteratorBase((ListIteratorBase*)c, _Pnode, _Plist);
		return c;
	}

	internal unsafe static ListIterator* IncrementListIterator(ListIterator* c)
	{
		IncrementListIterator((ListIteratorBase*)c);
		return c;
	}

	/// <summary>
	/// Leaves the iterator on no node. The overload that takes a node and a list gives the bound
	/// form.
	/// </summary>
	internal unsafe static ListIteratorBase* ConstructListIteratorBase(ListIteratorBase* c)
	{
		ConstructListIteratorCore((std.ListIteratorCore*)c);
		c->m_ptnode = null;
		return c;
	}

	/// <summary>
	/// Two checks come before the read: the iterator must be bound to a container, and it must not
	/// sit on that container's head, which holds no value. Either failure goes to
	/// _invalid_parameter_noinfo.
	/// </summary>
	internal unsafe static StringTableStr* GetListIteratorValue(ListIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((ListContainer*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		// The result is the address of the string stored inside the node, so it is no longer valid
		// once ClearListNodes frees that node.
		return GetStringNodeValue(c->m_ptnode);
	}

	/// <summary>
	/// Iterators are equal only when they point at the same node. An unbound iterator, or a pair
	/// from different containers, is reported before the compare.
	/// </summary>
	internal unsafe static bool ListIteratorEqual(ListIteratorBase* c, ListIteratorBase* _Right)
	{
		if (!HasContainer((std._Iterator_base_aux*)c) || !HasSameContainer((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == _Right->m_ptnode)
		{
			return true;
		}
		return false;
	}

	internal unsafe static ElementLinkNodeHost._Node** GetElementLinkNodeNext(ElementLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_left;
	}

	internal unsafe static ElementLinkIterator* ConstructElementLinkIterator(ElementLinkIterator* c, ElementLinkNodeHost._Node* _Pnode, ElementLinkList* _Plist)
	{
		ConstructElementLinkIteratorBase((ElementLinkIteratorBase*)c, _Pnode, _Plist);
		return c;
	}

	/// <summary>
	/// Goes through AdvanceElementLinkIterator, which makes the same two checks as the string
	/// list's increment.
	/// </summary>
	internal unsafe static ElementLinkIterator* IncrementElementLinkIterator(ElementLinkIterator* c)
	{
		AdvanceElementLinkIterator((ElementLinkIteratorBase*)c);
		return c;
	}

	internal unsafe static ElementLinkIteratorBase* ConstructElementLinkIteratorBase(ElementLinkIteratorBase* c)
	{
		ConstructElementLinkIteratorCore((std.ElementLinkIteratorCore*)c);
		c->m_ptnode = null;
		return c;
	}

	/// <summary>
	/// Same two checks as GetListIteratorValue: bound to a container and not on its head.
	/// </summary>
	internal unsafe static CharElemLink** GetElementLinkIteratorValue(ElementLinkIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((ElementLinkList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		return GetElementLinkNodeValue(c->m_ptnode);
	}

	internal unsafe static bool ElementLinkIteratorEqual(ElementLinkIteratorBase* c, ElementLinkIteratorBase* _Right)
	{
		if (!HasContainer((std._Iterator_base_aux*)c) || !HasSameContainer((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == _Right->m_ptnode)
		{
			return true;
		}
		return false;
	}

	internal unsafe static StatLinkNodeHost._Node** GetStatLinkNodeNext(StatLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_left;
	}

	internal unsafe static StatLinkIterator* ConstructStatLinkIterator(StatLinkIterator* c, StatLinkNodeHost._Node* _Pnode, StatLinkList* _Plist)
	{
		ConstructStatLinkIteratorBase((StatLinkIteratorBase*)c, _Pnode, _Plist);
		return c;
	}

	internal unsafe static StatLinkIterator* IncrementStatLinkIterator(StatLinkIterator* c)
	{
		// Advancing from the head is reported, so an iterator at end cannot be stepped past it.
		IncrementStatLinkIterator((StatLinkIteratorBase*)c);
		return c;
	}

	internal unsafe static StatLinkIteratorBase* ConstructStatLinkIteratorBase(StatLinkIteratorBase* c)
	{
		ConstructStatLinkIteratorCore((std.StatLinkIteratorCore*)c);
		c->m_ptnode = null;
		return c;
	}

	internal unsafe static CharStatLink** GetStatLinkIteratorValue(StatLinkIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((StatLinkList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		return GetStatLinkNodeValue(c->m_ptnode);
	}

	internal unsafe static bool StatLinkIteratorEqual(StatLinkIteratorBase* c, StatLinkIteratorBase* _Right)
	{
		if (!HasContainer((std._Iterator_base_aux*)c) || !HasSameContainer((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == _Right->m_ptnode)
		{
			return true;
		}
		return false;
	}

	internal unsafe static CharacterStatNodeHost._Node** GetCharacterStatNodeNext(CharacterStatNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_left;
	}

	internal unsafe static CharacterStatIterator* ConstructCharacterStatIterator(CharacterStatIterator* c, CharacterStatNodeHost._Node* _Pnode, CharacterStatList* _Plist)
	{
		ConstructCharacterStatIteratorBase((CharacterStatIteratorBase*)c, _Pnode, _Plist);
		return c;
	}

	internal unsafe static CharacterStatIterator* IncrementCharacterStatIterator(CharacterStatIterator* c)
	{
		IncrementCharacterStatIterator((CharacterStatIteratorBase*)c);
		return c;
	}

	internal unsafe static CharacterStatIteratorBase* ConstructCharacterStatIteratorBase(CharacterStatIteratorBase* c)
	{
		ConstructCharacterStatIteratorCore((std.CharacterStatIteratorCore*)c);
		c->m_ptnode = null;
		return c;
	}

	internal unsafe static D20Stat** GetCharacterStatIteratorValue(CharacterStatIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((CharacterStatList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		return GetCharacterStatNodeValue(c->m_ptnode);
	}

	internal unsafe static bool CharacterStatIteratorEqual(CharacterStatIteratorBase* c, CharacterStatIteratorBase* _Right)
	{
		if (!HasContainer((std._Iterator_base_aux*)c) || !HasSameContainer((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == _Right->m_ptnode)
		{
			return true;
		}
		return false;
	}

	internal unsafe static StatAdditionIterator* ConstructStatAdditionIterator(StatAdditionIterator* c, std.StatAdditionNodeHost._Node* _Pnode, StatAdditionList* _Plist)
	{
		ConstructStatAdditionIteratorBase((StatAdditionIteratorBase*)c, _Pnode, _Plist);
		return c;
	}

	internal unsafe static StatAdditionIterator* IncrementStatAdditionIterator(StatAdditionIterator* c)
	{
		// Advances through IncrementIterator on the StatAdditionList iterator base, where the
		// other kinds use their own increment overloads.
		IncrementIterator((StatAdditionList.StatAdditionIteratorBase*)c);
		return c;
	}

	internal unsafe static StatAdditionIteratorBase* ConstructStatAdditionIteratorBase(StatAdditionIteratorBase* c)
	{
		ConstructStatAdditionIteratorCore((std.StatAdditionIteratorCore*)c);
		c->m_ptnode = null;
		return c;
	}

	internal unsafe static D20StatAdd** GetStatAdditionIteratorValue(StatAdditionIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((StatAdditionList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		return GetStatAdditionNodeValue(c->m_ptnode);
	}

	internal unsafe static bool StatAdditionIteratorEqual(StatAdditionIteratorBase* c, StatAdditionIteratorBase* _Right)
	{
		if (!HasContainer((std._Iterator_base_aux*)c) || !HasSameContainer((std._Iterator_base_aux*)c, (std._Iterator_base_aux*)_Right))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == _Right->m_ptnode)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Iterator construction runs down these layers. Core and root add nothing but a cast; root
	/// ends in InitIteratorBase on the shared iterator record.
	/// </summary>
	internal unsafe static std.ListIteratorCore* ConstructListIteratorCore(std.ListIteratorCore* c)
	{
		ConstructListIteratorRoot((std.ListIteratorRoot*)c);
		return c;
	}

	internal unsafe static std.ElementLinkIteratorCore* ConstructElementLinkIteratorCore(std.ElementLinkIteratorCore* c)
	{
		ConstructElementLinkIteratorRoot((std.ElementLinkIteratorRoot*)c);
		return c;
	}

	internal unsafe static std.StatLinkIteratorCore* ConstructStatLinkIteratorCore(std.StatLinkIteratorCore* c)
	{
		ConstructStatLinkIteratorRoot((std.StatLinkIteratorRoot*)c);
		return c;
	}

	internal unsafe static std.CharacterStatIteratorCore* ConstructCharacterStatIteratorCore(std.CharacterStatIteratorCore* c)
	{
		ConstructCharacterStatIteratorRoot((std.CharacterStatIteratorRoot*)c);
		return c;
	}

	internal unsafe static std.StatAdditionIteratorCore* ConstructStatAdditionIteratorCore(std.StatAdditionIteratorCore* c)
	{
		ConstructStatAdditionIteratorRoot((std.StatAdditionIteratorRoot*)c);
		return c;
	}

	internal unsafe static std.ListIteratorRoot* ConstructListIteratorRoot(std.ListIteratorRoot* c)
	{
		InitIteratorBase((std._Iterator_base_aux*)c);
		return c;
	}

	internal unsafe static std.ElementLinkIteratorRoot* ConstructElementLinkIteratorRoot(std.ElementLinkIteratorRoot* c)
	{
		InitIteratorBase((std._Iterator_base_aux*)c);
		return c;
	}

	internal unsafe static std.StatLinkIteratorRoot* ConstructStatLinkIteratorRoot(std.StatLinkIteratorRoot* c)
	{
		InitIteratorBase((std._Iterator_base_aux*)c);
		return c;
	}

	internal unsafe static std.CharacterStatIteratorRoot* ConstructCharacterStatIteratorRoot(std.CharacterStatIteratorRoot* c)
	{
		InitIteratorBase((std._Iterator_base_aux*)c);
		return c;
	}

	internal unsafe static std.StatAdditionIteratorRoot* ConstructStatAdditionIteratorRoot(std.StatAdditionIteratorRoot* c)
	{
		InitIteratorBase((std._Iterator_base_aux*)c);
		return c;
	}

	/// <summary>
	/// Another way to reach InitIteratorBase, returning its result unchanged.
	/// </summary>
	internal unsafe static std._Iterator_base_aux* ConstructIteratorBase(std._Iterator_base_aux* c)
	{
		return InitIteratorBase(c);
	}

	/// <summary>
	/// BindIteratorToContainer does the binding. The node-taking constructors call this after
	/// checking that the list is not null.
	/// </summary>
	internal unsafe static void AdoptContainer(std._Iterator_base_aux* c, std._Container_base_aux* _Pcont)
	{
		BindIteratorToContainer(c, _Pcont);
	}

	/// <summary>
	/// An iterator holds the container's record, and the record holds the container.
	/// </summary>
	internal unsafe static std._Container_base_aux* GetIteratorContainer(std._Iterator_base_aux* c)
	{
		// The iterator's first field is read as a pointer to the container record. GetAuxContainer
		// turns that into the container, which callers cast to their own list type to reach
		// m_headnode.
		return GetAuxContainer(*(std._Aux_cont**)c);
	}

	internal unsafe static std._Container_base_aux* GetContainer(std._Iterator_base_aux* c)
	{
		return GetIteratorContainer(c);
	}

	internal unsafe static bool HasContainer(std._Iterator_base_aux* c)
	{
		// HasContainer and HasSameContainer only forward to IteratorHasTarget and IteratorsEqual;
		// GetContainer and SameContainer add one more step of forwarding.
		return IteratorHasTarget(c);
	}

	internal unsafe static bool HasSameContainer(std._Iterator_base_aux* c, std._Iterator_base_aux* _Other)
	{
		return IteratorsEqual(c, _Other);
	}

	internal unsafe static bool SameContainer(std._Iterator_base_aux* c, std._Iterator_base_aux* _Other)
	{
		return HasSameContainer(c, _Other);
	}

	internal unsafe static std.ListNodeHost._Node** GetStringNodePrevious(std.ListNodeHost._Node* _Pnode)
	{
		// The other link of a node lives in m_right. When a list is emptied, both links of the
		// head are pointed at the head.
		return &_Pnode->m_right;
	}

	internal unsafe static StringTableStr* GetStringNodeValue(std.ListNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_value;
	}

	internal unsafe static void ClearListNodes(ListContainer* c)
	{
		// The first real node is saved before the head is relinked to itself, because relinking
		// loses the only link into the old chain.
		std.ListNodeHost._Node* v1 = *GetStringNodeNext(c->m_headnode);
		*GetStringNodeNext(c->m_headnode) = c->m_headnode;
		*GetStringNodePrevious(c->m_headnode) = c->m_headnode;
		// The size is set to zero up front; no node is counted during the walk.
		c->m_innerObj.m_size = 0u;
		while (v1 != c->m_headnode)
		{
			// The next link is read before the node is freed, since it cannot be read after. For
			// head→A→B→head, A is freed with v1 moving to B; then B is freed with v1 back at head,
			// where the loop stops.
			std.ListNodeHost._Node* v2 = *GetStringNodeNext(v1);
			DestroyStringListNode(&c->m_alnode, v1);
			FreeListNode(&c->m_alnode, v1, 1u);
			v1 = v2;
		}
	}

	internal unsafe static void FreeContainerAux(ContainerAuxAllocator* _Al, std._Aux_cont* _Ptr, uint count)
	{
		// The allocator and count are not used; the pointer is deleted as a single object.
		delete(_Ptr);
	}

	internal unsafe static void FreeListNode(std.ListNodeAllocator* _Al, std.ListNodeHost._Node* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	internal unsafe static std.ListNodeHost._Node* AllocateListNodes(std.ListNodeAllocator* _Al, uint _Count)
	{
		// Asks for one block sized for _Count nodes; the second argument of AllocateListNodeMemory
		// is not used.
		return AllocateListNodeMemory(_Count, 0);
	}

	internal unsafe static std.ListNodeHost._Node* AllocateListNodeMemory(uint _Count, int __unnamed001)
	{
		// For _Count = 3 this asks for three nodes' worth of bytes in one block. Only raw storage
		// is obtained, with no links or value set here.
		return (std.ListNodeHost._Node*)@new((uint)(_Count * sizeof(std.ListNodeHost._Node)));
	}

	internal unsafe static void ConstructListNode(std.ListNodePointerAllocator* _Al, std.ListNodeHost._Node** _Ptr, std.ListNodeHost._Node** _Val)
	{
		// The allocator argument is ignored; the work is done by ConstructStringNodePointer.
		ConstructStringNodePointer(_Ptr, _Val);
	}

	internal unsafe static void DestroyListNodes(std.ListNodePointerAllocator* _Al, std.ListNodeHost._Node** _Ptr)
	{
		DestroyStringNodePointer(_Ptr);
	}

	internal unsafe static std.StatAdditionNodeHost._Node** GetStatAdditionNodePrevious(std.StatAdditionNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_right;
	}

	internal unsafe static D20StatAdd** GetStatAdditionNodeValue(std.StatAdditionNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_value;
	}

	internal unsafe static void ClearStatAdditionNodes(StatAdditionList* c)
	{
		// Same relink-then-walk order as ClearListNodes: save the first node, point the head at
		// itself, then free each node after reading its forward link.
		std.StatAdditionNodeHost._Node* v1 = *GetStatAdditionNodeNext(c->m_headnode);
		*GetStatAdditionNodeNext(c->m_headnode) = c->m_headnode;
		*GetStatAdditionNodePrevious(c->m_headnode) = c->m_headnode;
		c->m_innerObj.m_size = 0u;
		while (v1 != c->m_headnode)
		{
			std.StatAdditionNodeHost._Node* v2 = *GetStatAdditionNodeNext(v1);
			DestroyStatAdditionListNode(&c->m_alnode, v1);
			FreeStatAdditionNode(&c->m_alnode, v1, 1u);
			v1 = v2;
		}
	}

	internal unsafe static void FreeStatAdditionNode(std.StatAdditionNodeAllocator* _Al, std.StatAdditionNodeHost._Node* _Ptr, uint count)
	{
		// As with FreeListNode, the allocator and count are ignored and the node is deleted on its
		// own.
		delete(_Ptr);
	}

	internal unsafe static std.StatAdditionNodeHost._Node* AllocateStatAdditionNodes(std.StatAdditionNodeAllocator* _Al, uint _Count)
	{
		return AllocateStatAdditionNodeMemory(_Count, 0);
	}

	internal unsafe static std.StatAdditionNodeHost._Node* AllocateStatAdditionNodeMemory(uint _Count, int __unnamed001)
	{
		// Sized as _Count stat addition nodes in one block; no node is set up here.
		return (std.StatAdditionNodeHost._Node*)@new((uint)(_Count * sizeof(std.StatAdditionNodeHost._Node)));
	}

	internal unsafe static void ConstructStatAdditionNode(std.StatAdditionNodePointerAllocator* _Al, std.StatAdditionNodeHost._Node** _Ptr, std.StatAdditionNodeHost._Node** _Val)
	{
		ConstructStatAdditionNodePointer(_Ptr, _Val);
	}

	internal unsafe static void DestroyStatAdditionNodes(std.StatAdditionNodePointerAllocator* _Al, std.StatAdditionNodeHost._Node** _Ptr)
	{
		DestroyStatAdditionNodePointer(_Ptr);
	}

	internal unsafe static ListIteratorBase* ConstructListIteratorBase(ListIteratorBase* c, std.ListNodeHost._Node* _Pnode, ListContainer* _Plist)
	{
		ConstructListIteratorCore((std.ListIteratorCore*)c);
		// The node is stored first, then the list is checked, and only then is the iterator bound
		// to the list's container record.
		c->m_ptnode = _Pnode;
		if (_Plist == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
		return c;
	}

	/// <summary>
	/// At the last real node the forward link is the head, so the iterator becomes end. A further
	/// increment then hits the head check and is reported.
	/// </summary>
	internal unsafe static ListIteratorBase* IncrementListIterator(ListIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((ListContainer*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		c->m_ptnode = *GetStringNodeNext(c->m_ptnode);
		return c;
	}

	internal unsafe static ElementLinkNodeHost._Node** GetElementLinkNodePrevious(ElementLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_right;
	}

	internal unsafe static CharElemLink** GetElementLinkNodeValue(ElementLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_value;
	}

	internal unsafe static ElementLinkIteratorBase* ConstructElementLinkIteratorBase(ElementLinkIteratorBase* c, ElementLinkNodeHost._Node* _Pnode, ElementLinkList* _Plist)
	{
		ConstructElementLinkIteratorCore((std.ElementLinkIteratorCore*)c);
		c->m_ptnode = _Pnode;
		if (_Plist == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
		return c;
	}

	internal unsafe static ElementLinkIteratorBase* AdvanceElementLinkIterator(ElementLinkIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((ElementLinkList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		c->m_ptnode = *GetElementLinkNodeNext(c->m_ptnode);
		return c;
	}

	/// <summary>
	/// Returns the raw node with no checks, so unlike the value accessor it may return the head or
	/// a null node.
	/// </summary>
	internal unsafe static ElementLinkNodeHost._Node* GetElementLinkIteratorNode(ElementLinkIteratorBase* c)
	{
		return c->m_ptnode;
	}

	internal unsafe static StatLinkNodeHost._Node** GetStatLinkNodePrevious(StatLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_right;
	}

	internal unsafe static CharStatLink** GetStatLinkNodeValue(StatLinkNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_value;
	}

	internal unsafe static StatLinkIteratorBase* ConstructStatLinkIteratorBase(StatLinkIteratorBase* c, StatLinkNodeHost._Node* _Pnode, StatLinkList* _Plist)
	{
		ConstructStatLinkIteratorCore((std.StatLinkIteratorCore*)c);
		// Same sequence as the string list: set the node, check the list, then bind.
		c->m_ptnode = _Pnode;
		if (_Plist == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
		return c;
	}

	internal unsafe static StatLinkIteratorBase* IncrementStatLinkIterator(StatLinkIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((StatLinkList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		c->m_ptnode = *GetStatLinkNodeNext(c->m_ptnode);
		return c;
	}

	internal unsafe static StatLinkNodeHost._Node* GetStatLinkIteratorNode(StatLinkIteratorBase* c)
	{
		// Unchecked like the element link version: the head or null can come back.
		return c->m_ptnode;
	}

	internal unsafe static CharacterStatNodeHost._Node** GetCharacterStatNodePrevious(CharacterStatNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_right;
	}

	internal unsafe static D20Stat** GetCharacterStatNodeValue(CharacterStatNodeHost._Node* _Pnode)
	{
		return &_Pnode->m_value;
	}

	internal unsafe static CharacterStatIteratorBase* ConstructCharacterStatIteratorBase(CharacterStatIteratorBase* c, CharacterStatNodeHost._Node* _Pnode, CharacterStatList* _Plist)
	{
		ConstructCharacterStatIteratorCore((std.CharacterStatIteratorCore*)c);
		c->m_ptnode = _Pnode;
		if (_Plist == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
		return c;
	}

	internal unsafe static CharacterStatIteratorBase* IncrementCharacterStatIterator(CharacterStatIteratorBase* c)
	{
		if (!HasContainer((std._Iterator_base_aux*)c))
		{
			_invalid_parameter_noinfo();
		}
		if (c->m_ptnode == ((CharacterStatList*)GetIteratorContainer((std._Iterator_base_aux*)c))->m_headnode)
		{
			_invalid_parameter_noinfo();
		}
		// Moves along m_left, the forward link, after the same binding and head checks.
		c->m_ptnode = *GetCharacterStatNodeNext(c->m_ptnode);
		return c;
	}

	internal unsafe static CharacterStatNodeHost._Node* GetCharacterStatIteratorNode(CharacterStatIteratorBase* c)
	{
		// Unchecked, like the other node getters, so the head or null can come back.
		return c->m_ptnode;
	}

	internal unsafe static StatAdditionIteratorBase* ConstructStatAdditionIteratorBase(StatAdditionIteratorBase* c, std.StatAdditionNodeHost._Node* _Pnode, StatAdditionList* _Plist)
	{
		ConstructStatAdditionIteratorCore((std.StatAdditionIteratorCore*)c);
		// The node is set before the list check and the binding, as for the other four kinds.
		c->m_ptnode = _Pnode;
		if (_Plist == null)
		{
			_invalid_parameter_noinfo();
		}
		AdoptContainer((std._Iterator_base_aux*)c, (std._Container_base_aux*)_Plist);
		return c;
	}
}
