/*
 * Builds an in-memory rules database from XML rules files, looks up its types and elements,
 * manages a character's loot list and writes elements and rules back out as XML tags.
 * InitializeRulesDb registers the stock types through FindTypeInTree and reads every file with
 * LoadRulesFile, which creates elements with CreateRulesElement and appends rules with
 * AddRuleFromTag. Only after all files are in does it run ResolveElementTexts, because sources and
 * categories may name elements from later files. The loot helpers all walk the singly linked list
 * at ws.character->loot.head, and list order matters: CanClaimLoot and ForcedClaimLoot let an
 * entry equipped earlier keep a slot that a later one wants. WriteElement and WriteRules produce
 * tags shaped like those LoadRulesFile reads, while the list-clearing helpers tear down node lists
 * whose head node sits at +20 and count at +24.
 */
using System;
using System.Runtime.InteropServices;
using D20RulesEngine;
using D20XML;

unsafe partial class Module1
{
	/// <summary>
	/// Empties the list, then destroys the head's two link fields through the pointer allocator at
	/// +12 and frees the head through the node allocator at +8. The head must stay allocated until
	/// ClearStatLinkNodes has walked back to it, so the clear comes first.
	/// </summary>
	static void ClearStatLinkList(std.StatLinkList* list)
	{
		ClearStatLinkNodes(list);
		// After the clear, the head links to itself, so both link fields passed below belong to
		// the head.
		std.StatLinkNodeHost._Node* head = *(std.StatLinkNodeHost._Node**)((byte*)list + 20);
		DestroyStatLinkNodes((std.StatLinkNodePointerAllocator*)((byte*)list + 12), GetStatLinkNodeNext(head));
		DestroyStatLinkNodes((std.StatLinkNodePointerAllocator*)((byte*)list + 12), GetStatLinkNodePrevious(head));
		// The head pointer at +20 is nulled after the free, so the list no longer refers to freed
		// memory.
		DeallocateStatLinkBuffer((std.StatLinkNodeAllocator*)((byte*)list + 8), head, 1);
		*(std.StatLinkNodeHost._Node**)((byte*)list + 20) = null;
	}

	/// <summary>
	/// Returns its argument unchanged; there is nothing in the allocator to set.
	/// </summary>
	static std.StatLinkValueAllocator* InitStatLinkValueAllocator(std.StatLinkValueAllocator* iterator)
	{
		return iterator;
	}

	static std.StatLinkValueAllocator* CopyStatLinkValueAllocator(std.StatLinkValueAllocator* first, std.StatLinkValueAllocator* second)
	{
		return first;
	}

	/// <summary>
	/// Detaches every node before freeing any: the head is relinked to itself and the count at +24
	/// zeroed, then the saved chain is walked until it comes back to the head. For nodes A and B,
	/// node starts at A, A is freed with next B, then B is freed with next head, and the loop
	/// stops. On an empty list the head's next is the head, so the loop does not run.
	/// </summary>
	static void ClearCharacterStatNodes(std.CharacterStatList* list)
	{
		std.CharacterStatNodeHost._Node* head = *(std.CharacterStatNodeHost._Node**)((byte*)list + 20);
		std.CharacterStatNodeHost._Node* node = *GetCharacterStatNodeNext(head);
		*GetCharacterStatNodeNext(head) = head;
		*GetCharacterStatNodePrevious(head) = head;
		*(uint*)((byte*)list + 24) = 0;

		while (node != head)
		{
			// The next link is read before the node's buffer is released, since it cannot be read
			// afterwards.
			std.CharacterStatNodeHost._Node* next = *GetCharacterStatNodeNext(node);
			// The destroy step forwards to a no-op, so the deallocate call is what releases the
			// node.
			DestroyCharacterStatListNode((std.CharacterStatNodeAllocator*)((byte*)list + 8), node);
			DeallocateD20StatBuffer((std.CharacterStatNodeAllocator*)((byte*)list + 8), node, 1);
			node = next;
		}
	}

	/// <summary>
	/// Same detach-then-free walk as ClearCharacterStatNodes, over element link nodes with the
	/// allocator at +8.
	/// </summary>
	static void ClearElementLinkNodes(std.ElementLinkList* list)
	{
		std.ElementLinkNodeHost._Node* head = *(std.ElementLinkNodeHost._Node**)((byte*)list + 20);
		std.ElementLinkNodeHost._Node* node = *GetElementLinkNodeNext(head);
		*GetElementLinkNodeNext(head) = head;
		*GetElementLinkNodePrevious(head) = head;
		*(uint*)((byte*)list + 24) = 0;

		while (node != head)
		{
			std.ElementLinkNodeHost._Node* next = *GetElementLinkNodeNext(node);
			DestroyElementLinkListNode((std.ElementLinkNodeAllocator*)((byte*)list + 8), node);
			DeallocateLinkBuffer((std.ElementLinkNodeAllocator*)((byte*)list + 8), node, 1);
			node = next;
		}
	}

	/// <summary>
	/// Same detach-then-free walk, over stat link nodes; ClearStatLinkList calls it before freeing
	/// the head.
	/// </summary>
	static void ClearStatLinkNodes(std.StatLinkList* list)
	{
		std.StatLinkNodeHost._Node* head = *(std.StatLinkNodeHost._Node**)((byte*)list + 20);
		std.StatLinkNodeHost._Node* node = *GetStatLinkNodeNext(head);
		*GetStatLinkNodeNext(head) = head;
		*GetStatLinkNodePrevious(head) = head;
		*(uint*)((byte*)list + 24) = 0;

		while (node != head)
		{
			std.StatLinkNodeHost._Node* next = *GetStatLinkNodeNext(node);
			DestroyStatLinkListNode((std.StatLinkNodeAllocator*)((byte*)list + 8), node);
			DeallocateStatLinkBuffer((std.StatLinkNodeAllocator*)((byte*)list + 8), node, 1);
			node = next;
		}
	}

	/// <summary>
	/// Forwards to CharacterStatNodeNoOp, which has an empty body, so no per-node teardown happens
	/// before deallocation.
	/// </summary>
	static void DestroyCharacterStatListNode(std.CharacterStatNodeAllocator* set, std.CharacterStatNodeHost._Node* node)
	{
		CharacterStatNodeNoOp(node);
	}

	static void DestroyElementLinkListNode(std.ElementLinkNodeAllocator* map, std.ElementLinkNodeHost._Node* node)
	{
		ElementLinkNodeNoOp(node);
	}

	static void DestroyStatLinkListNode(std.StatLinkNodeAllocator* allocator, std.StatLinkNodeHost._Node* node)
	{
		StatLinkNodeNoOp(node);
	}

	/// <summary>
	/// Each Rebind helper returns self and does not read other, so a rebound allocator is the same
	/// object.
	/// </summary>
	static std.CharacterStatNodePointerAllocator* RebindCharacterStatNodePointerAllocator(std.CharacterStatNodePointerAllocator* self, std.CharacterStatValueAllocator* other)
	{
		return self;
	}

	static std.ElementLinkNodePointerAllocator* RebindElementLinkNodePointerAllocator(std.ElementLinkNodePointerAllocator* self, std.ElementLinkValueAllocator* other)
	{
		return self;
	}

	static std.StatLinkNodePointerAllocator* RebindStatLinkNodePointerAllocator(std.StatLinkNodePointerAllocator* self, std.StatLinkValueAllocator* other)
	{
		return self;
	}

	static std.CharacterStatNodeAllocator* RebindCharacterStatNodeAllocator(std.CharacterStatNodeAllocator* self, std.CharacterStatValueAllocator* other)
	{
		return self;
	}

	static void CharacterStatNodeNoOp(std.CharacterStatNodeHost._Node* node)
	{
	}

	static std.ElementLinkNodeAllocator* RebindElementLinkNodeAllocator(std.ElementLinkNodeAllocator* self, std.ElementLinkValueAllocator* other)
	{
		return self;
	}

	static void ElementLinkNodeNoOp(std.ElementLinkNodeHost._Node* node)
	{
	}

	static std.StatLinkNodeAllocator* RebindStatLinkNodeAllocator(std.StatLinkNodeAllocator* self, std.StatLinkValueAllocator* other)
	{
		return self;
	}

	static void StatLinkNodeNoOp(std.StatLinkNodeHost._Node* node)
	{
	}

	/// <summary>
	/// The aux-allocator rebinds likewise hand back the same allocator whatever value allocator is
	/// given.
	/// </summary>
	static std.ContainerAuxAllocator* RebindCharacterStatAuxAllocator(std.ContainerAuxAllocator* self, std.CharacterStatValueAllocator* other)
	{
		return self;
	}

	static std.ContainerAuxAllocator* RebindElementLinkAuxAllocator(std.ContainerAuxAllocator* self, std.ElementLinkValueAllocator* other)
	{
		return self;
	}

	static std.ContainerAuxAllocator* RebindStatLinkAuxAllocator(std.ContainerAuxAllocator* self, std.StatLinkValueAllocator* other)
	{
		return self;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasCompanionElement(D20Workspace ws)
	{
		// True when iteration from the start yields at least one character element of the
		// Companion type.
		return (ws.IterateCharElements(null, ws.db->type_Companion)!=null);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeRulesDb(StringTableStruct* table, RulesDB* db, char* dbdir, D20Workspace.PROGRESS cb)
	{
		// The stock types come first, so each catalog slot holds its type even when no file has
		// an element of it. Every file of dbdir is then read, and the texts that name other
		// elements are resolved once all of them are in.
		for (int i = 0; i < StockTypeNames.Length; i++)
		{
			// fixed pins the managed name so its characters can be passed as char*; with add=true
			// a missing type is created, and the pointer is kept in the 4-byte int slot.
			fixed (char* name = StockTypeNames[i])
				db->mRulesCatalog[i] = (int)FindTypeInTree(db, name, wcslen(name), true);
		}
		// A missing directory fails the load, although the stock types have already been
		// registered.
		if (!System.IO.Directory.Exists(new string(dbdir)))
			return false;
		string[] files = System.IO.Directory.GetFiles(new string(dbdir), "*.xml");
		// Sorting by name, ignoring case, makes the load order, and so each type array's element
		// order, independent of how the file system lists the files.
		Array.Sort(files, StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < files.Length; i++)
		{
			fixed (char* fname = files[i])
			{
				// The first file that fails ends the whole load; elements from earlier files stay
				// in the database.
				if (!LoadRulesFile(table, db, fname))
					return false;
			}
			// Progress is a whole percentage after each file: with 3 files the callback gets 33,
			// 66 and 100.
			if (cb != null)
				cb((i + 1) * 100 / files.Length);
		}
		// The type databases form a list from db+8, linked through offset 0; each holds its
		// element array at +8 and its count at +16.
		for (RulesTypeDB* typeDb = *(RulesTypeDB**)((byte*)db + 8); typeDb != null; typeDb = *(RulesTypeDB**)typeDb)
		{
			for (int i = 0; i < *(int*)((byte*)typeDb + 16); i++)
				ResolveElementTexts(table, db, (*(RulesElement***)((byte*)typeDb + 8))[i]);
		}
		// db+20 counts the elements CreateRulesElement made, so a directory with no loadable
		// elements returns false.
		return *(int*)((byte*)db + 20) > 0;
	}

	/// <summary>
	/// The names of the stock types, one for each 4-byte catalog slot from db+24 on.
	/// </summary>
	static readonly string[] StockTypeNames = {
		"Replace", "Message", "Source", "Feat", "Level", "Power", "Ability Score", "Category", "Skill",
		"Skill Usage", "Skill Training", "Class", "Subclass", "Build", "Class Feature", "Race", "Racial Trait",
		"Race Ability Bonus", "Language", "Vision", "Ritual", "Ritual Scroll", "Grants", "Information",
		"Proficiency", "Paragon Path", "Epic Destiny", "Trait Package", "Theme", "Deity", "Ability Increase",
		"Alignment", "Gender", "Size", "Armor", "Gear", "Weapon", "Superior Implement", "Magic Item", "Item Set",
		"Item Set Benefit", "Campaign", "Background", "Companion", "Familiar", "Hybrid Class", "Summon",
		"Weapon Form Power", "God Fragment", "Attuned Shield", "Grafted Weapon Power", "Grafted Shield Power" };

	/// <summary>
	/// The type tree at db+16 is a binary search tree on the name, ignoring case: left at 0, right
	/// at 4, name at 8, its English name at 12 (the same text) and the type's element database at
	/// 16. With add, a missing type is made.
	/// </summary>
	internal static D20Type* FindTypeInTree(RulesDB* db, char* name, uint len, bool add)
	{
		// slot holds the address of the link being followed, so a new type can be stored exactly
		// where the search ended.
		D20Type** slot = (D20Type**)((byte*)db + 16);
		while (*slot != null)
		{
			char* typeName = *(char**)((byte*)*slot + 8);
			// Only len characters are compared, so an equal prefix is not yet a match; the lengths
			// must agree too.
			int cmp = _wcsnicmp(name, typeName, len);
			if (cmp == 0 && wcslen(typeName) == len)
				return *slot;
			// A stored name that extends the searched one sorts after it. Searching "Skill"
			// against "Skill Usage" compares 5 equal characters, finds 11 > 5 and goes left;
			// against "Feat" the compare is positive and the search goes right.
			slot = cmp < 0 || (cmp == 0 && wcslen(typeName) > len) ? (D20Type**)*slot : (D20Type**)((byte*)*slot + 4);
		}
		if (!add)
			return null;
		// calloc zeroes both child links, so the new type is a leaf, and leaves the type database
		// with count 0, capacity 0 and no array.
		D20Type* type = (D20Type*)calloc(1, 20);
		// The 12-byte field shares the buffer copied for the name; no second copy is made.
		RulesTypeDB* typeDb = (RulesTypeDB*)calloc(1, 20);
		*(char**)((byte*)type + 8) = strndup(name, len);
		*(char**)((byte*)type + 12) = *(char**)((byte*)type + 8);
		*(RulesTypeDB**)((byte*)type + 16) = typeDb;
		*(D20Type**)((byte*)typeDb + 4) = type;
		*(RulesTypeDB**)typeDb = *(RulesTypeDB**)((byte*)db + 8);
		*(RulesTypeDB**)((byte*)db + 8) = typeDb;
		*slot = type;
		return type;
	}

	/// <summary>
	/// Adds the element at the end of the type database's array; its owner goes at 0 and its
	/// index at 4.
	/// </summary>
	internal static void AddToTypeDatabase(RulesTypeDB* typeDb, RulesElement* elem)
	{
		int count = *(int*)((byte*)typeDb + 16);
		// When full, capacity doubles starting from 16 (16, 32, 64, ...), and the array is resized
		// to capacity times 4 bytes per pointer. The 17th element raises the capacity to 32, a
		// 128-byte array.
		if (count == *(int*)((byte*)typeDb + 12))
		{
			*(int*)((byte*)typeDb + 12) = count == 0 ? 16 : count * 2;
			*(RulesElement***)((byte*)typeDb + 8) = (RulesElement**)realloc(*(void**)((byte*)typeDb + 8), (uint)*(int*)((byte*)typeDb + 12) * 4);
		}
		(*(RulesElement***)((byte*)typeDb + 8))[count] = elem;
		*(RulesTypeDB**)elem = typeDb;
		*(int*)((byte*)elem + 4) = count;
		*(int*)((byte*)typeDb + 16) = count + 1;
	}

	/// <summary>
	/// A new element of the type, named and linked into the table entry of its name, so that
	/// FindRulesElement finds it.
	/// </summary>
	internal static RulesElement* CreateRulesElement(StringTableStruct* table, RulesDB* db, RulesTypeDB* typeDb, D20Type* type, char* name)
	{
		// The record is zeroed, so every string handle, list and count in it starts empty.
		RulesElement* elem = (RulesElement*)calloc(1, 644);
		*(D20Type**)((byte*)elem + 76) = type;
		AssignStringRef((StringTableStr*)((byte*)elem + 52), name, table);
		AddToTypeDatabase(typeDb, elem);
		// db+20 counts elements for InitializeRulesDb, whose result requires that count to be
		// above zero.
		LinkElementToTable(null, elem);
		*(int*)((byte*)db + 20) = *(int*)((byte*)db + 20) + 1;
		return elem;
	}

	internal static char* GetTagAttribute(Tag* tag, string name)
	{
		// Attributes form a list from tag+4, linked through offset 0, with the name at 4 and the
		// value at 8. The first name equal by ordinal, case-sensitive comparison wins; null means
		// the attribute is absent.
		for (TagAttribute* attr = *(TagAttribute**)((byte*)tag + 4); attr != null; attr = *(TagAttribute**)attr)
		{
			if (new string(*(char**)((byte*)attr + 4)) == name)
				return *(char**)((byte*)attr + 8);
		}
		return null;
	}

	static void SetTagString(StringTableStr* str, char* text, StringTableStruct* table)
	{
		// A null text leaves the field as it was, which AddSpecific relies on after clearing its
		// new slots.
		if (text == null)
			return;
		while (iswspace(*text) != 0)
			text++;
		uint len = wcslen(text);
		// Trailing whitespace is cut by shortening len. "  Feat \n" is stored as "Feat" with
		// length 4, and an all-space text ends up as an empty string of length 0.
		while (len > 0 && iswspace(text[len - 1]) != 0)
			len--;
		AssignStringRef(str, text, len, table);
	}

	/// <summary>
	/// Reads one rules file: a D20Rules root whose game-system is the database's (db+4), holding
	/// RulesElement tags with their texts, specifics and internal rules. A file of another system
	/// is skipped; a file that cannot be opened fails the load.
	/// </summary>
	static bool LoadRulesFile(StringTableStruct* table, RulesDB* db, char* fname)
	{
		XMLParse* parse = OpenXmlParse(fname);
		if (parse == null)
			return false;
		// elem is the element being filled, and inRules is true between an opening and a closing
		// rules tag.
		RulesElement* elem = null;
		bool inRules = false;
		Tag* tag;
		while ((tag = ReadTag(parse)) != null)
		{
			string name = new string(*(char**)tag);
			char* text = *(char**)((byte*)tag + 8);
			// A nonzero field at +12 marks a closing tag. Closing RulesElement drops the current
			// element, so following child tags are ignored until a new element opens.
			if (*(int*)((byte*)tag + 12) != 0)
			{
				if (name == RULE.RULES_ELEMENT)
					elem = null;
				else if (name == RULE.RULES)
					inRules = false;
			}
			else if (name == RULE.D20RULES)
			{
				char* system = GetTagAttribute(tag, RULE.GAME_SYSTEM);
				if (system == null || _wcsicmp(system, *(char**)((byte*)db + 4)) != 0)
				{
					// The tag is released here because break skips the release at the end of the
					// loop. The function still returns true, so a file of another system does not
					// fail the load.
					ReleaseTag(tag, 1u);
					break;
				}
			}
			else if (name == RULE.RULES_ELEMENT)
			{
				char* typeName = GetTagAttribute(tag, RULE.TYPE);
				char* elemName = GetTagAttribute(tag, RULE.NAME);
				// Without both a type and a name no element is made, and elem keeps whatever value
				// it had.
				if (typeName != null && elemName != null)
				{
					// Type names found in files that are not stock types are created here as new
					// types.
					D20Type* type = FindTypeInTree(db, typeName, wcslen(typeName), true);
					elem = CreateRulesElement(table, db, *(RulesTypeDB**)((byte*)type + 16), type, elemName);
					SetTagString((StringTableStr*)((byte*)elem + 56), GetTagAttribute(tag, RULE.INTERNAL_ID), table);
					SetTagString((StringTableStr*)((byte*)elem + 64), GetTagAttribute(tag, RULE.ALIAS), table);
					SetTagString((StringTableStr*)((byte*)elem + 60), GetTagAttribute(tag, RULE.SHORT_DESC), table);
					SetTagString((StringTableStr*)((byte*)elem + 92), GetTagAttribute(tag, RULE.SOURCE), table);
				}
			}
			else if (elem != null && inRules)
				AddRuleFromTag(table, db, elem, tag, name);
			else if (elem != null)
			{
				if (name == RULE.CATEGORY)
					SetTagString((StringTableStr*)((byte*)elem + 112), text, table);
				else if (name == RULE.PREREQS)
					SetTagString((StringTableStr*)((byte*)elem + 84), text, table);
				else if (name == RULE.PRINT_PREREQS)
					SetTagString((StringTableStr*)((byte*)elem + 88), text, table);
				else if (name == RULE.FLAVOR_TEXT)
					SetTagString((StringTableStr*)((byte*)elem + 68), text, table);
				else if (name == RULE.SPECIFIC)
					AddSpecific(table, elem, GetTagAttribute(tag, RULE.NAME), text);
				else if (name == RULE.RULES && *(int*)((byte*)tag + 16) == 0)
					inRules = true;
			}
			ReleaseTag(tag, 1u);
		}
		DestroyXmlParse(parse, 1u);
		return true;
	}

	/// <summary>
	/// The specific names and values are two parallel arrays of string handles at +104 and +108,
	/// with the count at +100.
	/// </summary>
	static void AddSpecific(StringTableStruct* table, RulesElement* elem, char* name, char* value)
	{
		// A specific without a name attribute is dropped.
		if (name == null)
			return;
		int count = *(int*)((byte*)elem + 100);
		*(StringTableStr**)((byte*)elem + 104) = (StringTableStr*)realloc(*(void**)((byte*)elem + 104), (uint)(count + 1) * 4);
		*(StringTableStr**)((byte*)elem + 108) = (StringTableStr*)realloc(*(void**)((byte*)elem + 108), (uint)(count + 1) * 4);
		// realloc leaves the new slots uninitialized, and SetTagString leaves a slot untouched for
		// a null value, so each slot is cleared first; a missing value stays an empty handle.
		ClearStringRef(*(StringTableStr**)((byte*)elem + 104) + count);
		ClearStringRef(*(StringTableStr**)((byte*)elem + 108) + count);
		SetTagString(*(StringTableStr**)((byte*)elem + 104) + count, name, table);
		SetTagString(*(StringTableStr**)((byte*)elem + 108) + count, value, table);
		*(int*)((byte*)elem + 100) = count + 1;
	}

	/// <summary>
	/// A kind is its index here: "replace" is 6 and "modify" 8. Slot 7 is null, so no tag produces
	/// kind 7 and WriteRules skips it; the array has 9 entries.
	/// </summary>
	static readonly string[] RuleKindNames = { "statadd", "textstring", "suggest", "grant", "drop", "select", "replace", null, "modify" };

	/// <summary>
	/// One internal rule from a tag inside rules, appended at the end of the element's rule list
	/// at +96 so the rules keep the file's order.
	/// </summary>
	internal static void AddRuleFromTag(StringTableStruct* table, RulesDB* db, RulesElement* elem, Tag* tag, string name)
	{
		InternalRule* rule = CreateRuleRecord(null);
		// Kind 0 is a stat addition, as a stat user edit is; an unknown tag keeps kind 9.
		int kind = Array.IndexOf(RuleKindNames, name);
		// A tag name not in the table gives -1, so the record keeps the kind CreateRuleRecord set.
		if (kind >= 0)
			*(int*)((byte*)rule + 4) = kind;
		SetTagString((StringTableStr*)((byte*)rule + 12), GetTagAttribute(tag, RULE.NAME), table);
		char* type = GetTagAttribute(tag, RULE.TYPE);
		// A statadd keeps the name again at 556 and the statlink at 560. abilmod is presence-only,
		// so any value, even empty, sets the flag. The type is stored as text at 576 and not
		// resolved.
		if (kind == 0)
		{
			SetTagString((StringTableStr*)((byte*)rule + 556), GetTagAttribute(tag, RULE.NAME), table);
			SetTagString((StringTableStr*)((byte*)rule + 560), GetTagAttribute(tag, RULE.STATLINK), table);
			*((byte*)rule + 564) = (byte)(GetTagAttribute(tag, RULE.ABILMOD) != null ? 1 : 0);
			*(int*)((byte*)rule + 572) = _wtoi(GetTagAttribute(tag, RULE.VALUE));
			SetTagString((StringTableStr*)((byte*)rule + 576), type, table);
		}
		else
		{
			*(int*)((byte*)rule + 572) = _wtoi(GetTagAttribute(tag, RULE.NUMBER));
			SetTagString((StringTableStr*)((byte*)rule + 608), type, table);
			// The type is resolved now and created if missing, so a rule may name a type that only
			// a later file defines.
			if (type != null)
				*(D20Type**)((byte*)rule + 16) = FindTypeInTree(db, type, wcslen(type), true);
		}
		SetTagString((StringTableStr*)((byte*)rule + 584), GetTagAttribute(tag, RULE.REQUIRES), table);
		SetTagString((StringTableStr*)((byte*)rule + 588), GetTagAttribute(tag, RULE.WEARING), table);
		SetTagString((StringTableStr*)((byte*)rule + 592), GetTagAttribute(tag, RULE.NOT_WEARING), table);
		SetTagString((StringTableStr*)((byte*)rule + 552), GetTagAttribute(tag, RULE.CATEGORY), table);
		SetTagString((StringTableStr*)((byte*)rule + 604), GetTagAttribute(tag, RULE.VALUE), table);
		SetTagString((StringTableStr*)((byte*)rule + 1168), GetTagAttribute(tag, RULE.POWERSWAP), table);
		SetTagString((StringTableStr*)((byte*)rule + 1712), GetTagAttribute(tag, RULE.FIELD), table);
		SetTagString((StringTableStr*)((byte*)rule + 8), GetTagAttribute(tag, RULE.NOTE), table);
		*(int*)((byte*)rule + 596) = _wtoi(GetTagAttribute(tag, RULE.LEVEL));
		*((byte*)rule + 1704) = (byte)(GetTagAttribute(tag, RULE.RETRAIN) != null ? 1 : 0);
		*((byte*)rule + 1728) = (byte)(GetTagAttribute(tag, RULE.OPTIONAL) != null ? 1 : 0);
		// The walk follows each rule's link at offset 0 to the null end; appending n rules costs n
		// walks.
		InternalRule** last = (InternalRule**)((byte*)elem + 96);
		while (*last != null)
			last = (InternalRule**)*last;
		*last = rule;
	}

	/// <summary>
	/// Sources (the name at +92) become the source elements at +12 with their count at +40; the
	/// category text becomes the category at +116, and each rule's category text its match at +20.
	/// </summary>
	static void ResolveElementTexts(StringTableStruct* table, RulesDB* db, RulesElement* elem)
	{
		// db+32 is catalog slot 2, since slots start at db+24 and take 4 bytes each: 24 + 2*4 =
		// 32, which StockTypeNames gives as "Source". So sources are looked up among Source
		// elements only.
		RulesElement* source = *(char**)((byte*)elem + 92) == null ? null :
			FindElementInDatabase(db, (StringTableStr*)((byte*)elem + 92), *(D20Type**)((byte*)db + 32));
		// Exactly one source is set, with count 1; an unresolved source leaves +12 and +40 at the
		// zero calloc gave them.
		if (source != null)
		{
			*(RulesElement**)((byte*)elem + 12) = source;
			*(int*)((byte*)elem + 40) = 1;
		}
		// The category is initialized even when the element has no category text.
		InitializeCategory((Category*)((byte*)elem + 116), table, db, *(char**)((byte*)elem + 112));
		for (InternalRule* rule = *(InternalRule**)((byte*)elem + 96); rule != null; rule = *(InternalRule**)rule)
		{
			// Only rules with category text at 552 get a category match built at +20.
			if (*(char**)((byte*)rule + 552) != null)
				InitializeCategoryMatch((CategoryMatch*)((byte*)rule + 20), table, db, *(char**)((byte*)rule + 552));
		}
	}

	/// <summary>
	/// The element whose name, internal id or alias is the text (a null type matches any type).
	/// Names are found through the chain of the name's table entry; ids and aliases by a walk over
	/// the type databases.
	/// </summary>
	internal static RulesElement* FindElementInDatabase(RulesDB* db, StringTableStr* name, D20Type* type)
	{
		// A handle with no text matches nothing.
		if (GetStringPointer(name) == null)
			return null;
		// The table entry for the text chains every element of that name through each element's +8
		// link; the first one of the asked type wins, or simply the first with a null type.
		for (RulesElement* elem = *(RulesElement**)((byte*)GetTableEntry(name) + 8); elem != null; elem = *(RulesElement**)((byte*)elem + 8))
		{
			if (type == null || *(D20Type**)((byte*)elem + 76) == type)
				return elem;
		}
		// If no element has this name, a linear scan over every element of the matching type
		// databases compares internal ids (+56) and aliases (+64). A name match therefore always
		// beats an id or alias match.
		for (RulesTypeDB* typeDb = *(RulesTypeDB**)((byte*)db + 8); typeDb != null; typeDb = *(RulesTypeDB**)typeDb)
		{
			if (type != null && *(D20Type**)((byte*)typeDb + 4) != type)
				continue;
			for (int i = 0; i < *(int*)((byte*)typeDb + 16); i++)
			{
				RulesElement* elem = (*(RulesElement***)((byte*)typeDb + 8))[i];
				if (StringRefsEqual((StringTableStr*)((byte*)elem + 56), name) || StringRefsEqual((StringTableStr*)((byte*)elem + 64), name))
					return elem;
			}
		}
		return null;
	}

	static long GetTime64(long * time)
	{
		// _time64 returns the current time and also stores it in *time when time is not null.
		long ret = _time64(time);
		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool EndsWith(char* str, char* suffix)
	{
		uint slen = wcslen(str);
		uint elen = wcslen(suffix);
		// A suffix longer than the string can never match.
		if (slen < elen)
		{
			return false;
		}
		// Only the last elen characters are compared, ignoring case: "Rules.XML" ends with ".xml".
		if (_wcsicmp(str + slen - elen, suffix) == 0)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Case-insensitive substring search returning a pointer into str, or null. It tries each start
	/// a while at least flen characters remain, so a find longer than str never enters the loop.
	/// Searching "Longsword" for "SWORD" matches at a = 4 and returns str + 4.
	/// </summary>
	static char* stristr(char* str, char* find)
	{
		    uint flen = wcslen(find);
			uint slen=wcslen(str);
			uint a = 0;

			while (slen - a >= flen)
			{
		      uint b;
		      bool found = true;
		      for (b = 0; b < flen; b++)
		      {
			     if (tolower(str[a + b]) != tolower(find[b]))
			     {
				    found = false;
				    break;
			     }
		      }
		      if (found)
			     return str + a;

		      a++;
			}
			return null;
	}

	static char* strndup(char* str, uint len)
	{
		// len + 1 wide characters of 2 bytes each leave room for the terminator: len 4 asks for 10
		// bytes.
		char * ret = (char*) malloc((len+1)*2);
		
		if (ret == null)
		{
			return null;
		}
		// At most len characters are copied and the terminator is set explicitly, so str need not
		// be terminated within len.
		wcsncpy_s(ret,len + 1,str,len);
		ret[len] = (char)0;
		
		return ret;

	}

	static char* TerminateAndGetBuffer(GrowingString* str)
	{
		// The result of the added zero is ignored; the returned pointer is the growing string's
		// own buffer, now readable as a C string.
		GrowingStringAddChar(str, (char)0);

		char* ret = (char*)str->buf;
		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool AppendChars(GrowingString* str, char* string_, uint len)
	{
		// Stops at the first character that cannot be added and returns false, keeping the
		// characters already appended.
		while (len-->0)
		{
			if (!GrowingStringAddChar(str, *string_))
			{
				return false;
			}
			string_++;
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool LootEquals(LootCustomization* a, LootCustomization* b)
	{
		// The customization is read as a string handle at offset 0, the custom name. With no b, it
		// is equal only when that name is empty.
		if (b != null)
		{
			return StringTableSetIsEqual((StringTableStr*)a, (StringTableStr*)b);
		}
		else if (StringTableSetGet((StringTableStr*)a) == null)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	static LootCustomization* ResetLootCustomization(LootCustomization* a)
	{
		// The handles at 0, 20 and 28 are the same three strings CopyLootCustomization assigns.
		StringTableSetClean((StringTableStr*)a);
		StringTableSetClean((StringTableStr*)((byte*)a + 20));
		StringTableSetClean((StringTableStr*)((byte*)a + 28));
		FreeLootCustomizationCustomSentientPowers(a);
		return a;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool SetCarriedMoney(D20Workspace ws, char* money)
	{
		// Money is kept as a per-level string at level 0 under the carried-money key; the setter's
		// result is returned as is.
		bool adj = ws.SetPerLevelString(RULE.CARRIED_MONEY, 0, new string(money));
		return adj;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool SetStoredMoney(D20Workspace ws, char* money)
	{
		bool adjustment = ws.SetPerLevelString(RULE.STORED_MONEY, 0,new string(money));
		return adjustment;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool HasPairedLoot(D20Workspace ws)
	{
		int count = 0;

		// Quantities are summed over pairable entries, so one entry with quantity 2 counts the
		// same as two entries with quantity 1.
		for (var ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			if (ins->quantity < 1)
			{
				continue; // quantity 0 is used for claiming placeholder
			}

			if (!IsPairableLoot(ws, rules_element(ins->base_elem)))
			{
				continue;
			}
			count += ins->quantity;
		}


		// Two pairable weapons in total are enough for a pair.
		if (count >= 2)
		{
			return true;
		}

		return false;
	}

	static CharLoot* InitializeCharLoot(CharLoot* i, uint useID)
	{
		
		// The customization strings are cleaned before the other fields are reset.
		ResetLootCustomization(&i->customization);
		i->next = null;
		i->base_elem = null;
		i->enchant_elem = null;
		i->stanceEnchant_elem = null;
		i->quantity = 0;
		i->equip_count = 0;
		i->isEquipped = false;
		i->isStored = false;
		i->flags = 0;

		FreeLootCustomizationCustomSentientPowers(&i->customization);
		// A nonzero useID keeps that id and leaves the counter alone; 0 takes the next id. With
		// nextLootID at 5, the entry gets id 5 and the counter becomes 6.
		if(useID != 0) {
			i->id = (int)useID;
		} else {
            i->id = (int)nextLootID;
			nextLootID++;
		}
		return i;
	}

	static LootCustomization* CopyLootCustomization(LootCustomization* a, LootCustomization* b)
	{
		// Assigns the three string handles and copies rate, reqAlign and expReward; a is returned
		// for chaining.
		StringTableSetAssign((StringTableStr*)a, (StringTableStr*)b);
		a->rate = b->rate;
		a->reqAlign = b->reqAlign;
		StringTableSetAssign((StringTableStr*)((byte*)a + 20), (StringTableStr*)((byte*)b + 20));
		a->expReward = b->expReward;
		StringTableSetAssign((StringTableStr*)((byte*)a + 28), (StringTableStr*)((byte*)b + 28));
		return a;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool CharacterHoldsElement(D20Workspace ws, StringTableStr* name)
	{
		// The name is looked up in any type; an unknown name gives null, which the element
		// overload answers with false.
		RulesElement* elem = FindRulesElement(ws, StringTableSetGet(name), null);
		return CharacterHoldsElement(ws, elem);
	}

	static StringTableStr* AppendElementText(StringTableStr* ret, D20Workspace ws , RulesElement* elem)
	{
		// Forwards the element's general name to the char* overload, which does the joining.
		AppendElementText(ret,ws,StringTableSetGet(&elem->general.name));
		return ret;
	}

	static StringTableStr* AppendElementLabel(StringTableStr* ret, D20Workspace ws, RulesElement* elem)
	{
		AppendElementLabel(ret, ws, StringTableSetGet(&elem->general.name));

		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool IsCharElementValid(D20Workspace ws , CharElement * chelem)
	{
		CharLevel* last_level = ws.LatestLevel();
		// The element must be free both when the arms slot counts and when it does not, checked at
		// the latest level.
		if (!IsElementSlotFree(ws, chelem, last_level, true) || !IsElementSlotFree(ws, chelem, last_level, false))
		{
			return false;
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool IsEquippedInOtherSlot(D20Workspace ws, CharLoot* current, CharElement* chelem, [MarshalAs(UnmanagedType.U1)] bool arms_slot_used)
	{
		RulesElement* adding = rules_element(chelem);
		// Only entries before current are examined, so earlier entries take precedence; a null
		// current scans the whole list.
		for (var ins = ws.character->loot.head; ins != current; ins = ins->next)
		{
			if (!IsLootClaimed(ws, ins))
			{
				continue;
			}
			if(adding == rules_element(ins->base_elem))
			{
				return true;
			}
				
			// A base match counts for any claimed entry, but an enchantment match only when the
			// entry still claims under the arms rule.
			if (!IsLootClaimed(ws, ins, arms_slot_used))
			{
				continue;
			}
			if (adding == rules_element(ins->enchant_elem))
			{
				return true;
			}
		}
		return false;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool CanApplyEnchantmentAlt(D20Workspace ws, RulesElement* loot, RulesElement* enchant, [MarshalAs(UnmanagedType.U1)] bool alt_slot)
	{
		// The mask is 1, or 5 with alt_slot, while CanApplyEnchantment passes 2;
		// EnchantmentFitsBase answers the same for each.
		uint mask = 1;
		if (alt_slot)
		{
			mask |= 4;
		}
		return EnchantmentFitsBase(ws, loot, enchant, mask);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool CanApplyEnchantment(D20Workspace ws, RulesElement* loot, RulesElement* enchant)
	{
		
		return EnchantmentFitsBase(ws, loot, enchant, 2);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLootType(D20Workspace ws, RulesElement* rule)
	{
		D20Type * type = rule->type;
		// Summons, companions, magic items and the four weapon- and shield-power types count;
		// Weapon, Armor and Gear elements are not in this list.
		if (type == ws.db->type_Summon || type == ws.db->type_Companion || type == ws.db->type_MagicItem
			|| type == ws.db->type_WeaponFormPower || type == ws.db->type_AttunedShield || type == ws.db->type_GraftedWeaponPower || type == ws.db->type_GraftedShieldPower)
		{
			return true;
		}

		return false;
	}

	internal static string GetLootDisplayName(D20Workspace ws, CharLoot* loot)
	{
		// A custom name in the customization wins; otherwise the name is built from base and
		// enchantment, giving "" for a null entry.
		if (loot != null && StringTableSetGet((StringTableStr*)&loot->customization) != null)
		{
			return StringTableSetToString((StringTableStr*)&loot->customization);
		}
		return GetEnchantedName(ws, ResolveLoot(loot), ResolveLootEnchant(loot));
	}

	static string GetEnchantedName(D20Workspace ws, RulesElement* @base , RulesElement* ench_elem, StringTableStr* name)
	{
		// An explicit name wins over the composed one.
		if (StringTableSetGet(name) != null)
		{
			return new string(StringTableSetGet(name));
		}
		return GetEnchantedName(ws, @base, ench_elem);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool TryInsertBaseName(string base_name , string enchant_name ,  ref string ret_str , string look_for)
	{
		// look_for must be lowercase, because only the enchantment name is lowered. For "Flaming
		// Weapon +1" with base "Longsword" and "weapon", i is 9 and the result is "Flaming
		// Longsword +1".
		int i = enchant_name.ToLower().IndexOf(look_for);
		if(i == -1 )
		{
			return false;
		}

		// A match at the start puts the base name first: "Weapon of Speed" becomes "Longsword of
		// Speed".
		if (i == 0)
		{
			ret_str = base_name + enchant_name.Substring(i + look_for.Length);
		}
		else
		{
			ret_str = enchant_name.Substring(0, i) + base_name + enchant_name.Substring(i + look_for.Length);
		}
		return true;
	}

	internal static void CarryOverUnits(ref double smaller, ref double larger, double rate)
	{
		// Keeps smaller in [0, rate) by moving whole units. With rate 100, smaller 250 and larger
		// 3 become 50 and 5. A negative smaller borrows: -30 becomes 70 and larger drops from 3 to
		// 2, while -200 becomes 0 and larger drops by 2. Zero is left as is.
		if (smaller > 0.0)
		{
			larger += Math.Floor(smaller / rate);
			smaller = smaller % rate;
		}
		else if (smaller < 0.0)
		{
			double amount_synch_up = Math.Ceiling(smaller / -rate);
			double temp_to_add = amount_synch_up * rate;
			smaller += temp_to_add;
			larger -= amount_synch_up;
		}
	}

	/// <summary>
	/// Has an empty body; calling it does nothing.
	/// </summary>
	internal static void MemoryReport()
	{

	}

	static char * GetStringChars(StringTableStr* s)
	{
		char * t = StringTableSetGet(s);
		return t;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool IsStringAddressLess(keywordSetCompare* x_this, StringTableStr * lhs, StringTableStr * rhs)
	{
		// Orders by the address of the stored characters, not by their content, so the order is
		// not alphabetical. Two handles to the same stored text are never less than each other.
		return GetStringChars(lhs) < GetStringChars(rhs);
	}

	/// <summary>
	/// Copies the text without its leading whitespace and reports how much was skipped: "   Sword"
	/// gives "Sword" with indent 3. Text with no leading whitespace is copied as is, with indent 0.
	/// </summary>
	static StringTableStr* TrimLeadingWhitespace(StringTableStr* ret, D20Workspace ws, StringTableStr* name, uint* indent)
	{
		*indent = 0;

		if(iswspace(StringTableSetGet(name)[0]) == 0)
		{ 
		  StringTableSetCopy(ret, name);
		  return ret;
		}
		char * out_ = StringTableSetGet(name) + 1;
		*indent = 1;
		while (iswspace(out_[0]) != 0)
		{
			out_++;
			(*indent)++;
		}

		StringTableSetCopy(ret, out_,ws.table);
		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool HasDiceDamage(D20PowerStats stats)
	{
		if (stats.damage == null)
		{
			return false;
		}
		// Only the first 'd' is tested: "2d6+4" has a digit after it and returns true; a damage
		// text whose first 'd' is followed by a letter returns false.
		int d = stats.damage.IndexOf("d");
		if (d != -1 && stats.damage.Length > d + 1 &&  iswdigit(stats.damage[d + 1]) != 0)
		{
			return true;
		}

		return false;
	}

	


	[return: MarshalAs(UnmanagedType.U1)]
	static bool IsStaffWeapon(D20Workspace ws, CharLoot* mainhand)
	{
		// Passes on the workspace's staff test for the main-hand entry.
		if (!ws.IsStaff(mainhand))
		{
			return false;
		}
		return true;
	}

	

	/// <summary>
	/// These four getters resolve from the entry alone; the power is passed on but UseBaseWeapon
	/// and UseEnchWeapon do not read it.
	/// </summary>
	static RulesElement* GetMainhandRulesElement(D20Workspace ws, D20PowerStats stats)
	{
		return UseBaseWeapon(ws, stats.mainhandWeapon, stats.power);
	}

	static RulesElement* GetOffhandRulesElement(D20Workspace ws, D20PowerStats stats)
	{
		return UseOffhandBaseWeapon(ws, stats.offhandWeapon, stats.power);
	}

	static RulesElement* GetMainhandEnchantElement(D20Workspace ws, D20PowerStats stats)
	{
		return UseEnchWeapon(ws, stats.mainhandWeapon, stats.power);
	}
	static RulesElement* GetOffhandEnchantElement(D20Workspace ws, D20PowerStats stats)
	{
		return UseEnchWeapon(ws, stats.offhandWeapon, stats.power);
	}

	static StringTableStr* CopyTrimmedString(StringTableStr* ret, char* start, uint len, StringTableStruct* table)
	{
		// Only leading whitespace is cut, within len: "  ab " with len 5 becomes "ab " with length
		// 3.
		while (len > 0 && iswspace(start[0]) != 0)
		{
			start++;
			len--;
		}
		StringTableSetCopy(ret, start,len,table);
		return ret;
	}

	static StringTableStr* CopyString(StringTableStr* ret, char* start, StringTableStruct* table)
	{
		// Passes the full length, so the copy keeps any trailing whitespace.
		CopyTrimmedString(ret,start,wcslen(start),table);
		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool PrereqMatches(Prereq* pre, RulesElement * elem)
	{
		// A prerequisite is a tree: a node with a left branch matches when either branch matches,
		// and a leaf matches its element. A null node matches nothing, so a null right branch is
		// harmless. For (A or (B or C)), C fails A and B and then matches.
		if (pre == null)
		{
			return false;
		}
		if (pre->left != null)
		{
			if (!PrereqMatches(pre->left, elem) && !PrereqMatches(pre->right, elem))
			{
				return false;
			}
			return true;
		}
		return pre->element == elem;
	}

	/// <summary>
	/// Gives the name to show for a class id. Unknown ids and non-class elements come back
	/// unchanged. A class with no required subclass shows the character's class name when one is
	/// given, else the id. A class with a required subclass shows the character's class when it
	/// meets the class prerequisites, else the subclass name.
	/// </summary>
	static StringTableStr* ResolveClassName(StringTableStr* ret, D20Workspace ws, StringTableStr* class_id, RulesElement* char_class)
	{
		RulesElement* classElem = ws.FindRulesElement(StringTableSetToString(class_id), null);

		if (classElem == null)
		{
			StringTableSetCopy(ret, class_id);
			return ret;
		}

		if (classElem->type != ws.db->type_Class)
		{
			StringTableSetCopy(ret, class_id);
			return ret;
		}

		RulesElement* subclass = FindRequiredElementOfType(classElem, ws.db->type_Subclass);
		if (subclass == null)
		{
			if (char_class != null)
			{
				StringTableSetCopy(ret, &char_class->general.name);
				return ret;
			}
		}
		else
		{
			if (char_class != null)
			{
				if (PrereqMatches(ws, classElem, char_class))
				{
					StringTableSetCopy(ret, &char_class->general.name);
					return ret;
				}
			}
		}
		if (subclass == null)
		{
			StringTableSetCopy(ret, class_id);
			return ret;
		}
		StringTableSetCopy(ret, &subclass->general.name);
		return ret;
	}

	static void AppendString (ref string @base , string @add)
	{
		// Appends to the caller's string through ref; a null base yields add itself.
		@base += @add;
	}

	static char * GetLootDescription(D20Workspace ws , CharLoot * loot)
	{
		// Resolves the entry to its base and enchantment elements, then takes the enchantment's
		// description, else the base's.
		char* name = GetLootDescription(ws, ResolveLoot(loot), ResolveLootEnchant(loot));
		
		return name;
	}

	static RulesElement* ResolveWeaponBaseElement(D20Workspace ws , RulesElement * @base , RulesElement * enchant)
	{
		// A staff maps to the magic item with that internal id, looked up among magic items only.
		if(ws.IsStaff(@base))
		{
			return ws.FindRulesElement("ID_FMP_WEAPON_10", ws.db->type_MagicItem);
		}
		// Otherwise an enchantment named by the base's EnchantEquiv field takes its place, and
		// failing that the base itself is used.
		RulesElement* ench_elem = FindMagicalEnchantment(ws, @base);
		if (ench_elem != null)
		{
			return ench_elem;
		}
		return @base;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	static bool HasWeaponPower(D20Workspace ws, CharLoot* weapon, RulesElement * power)
	{
		// Either the base or the enchantment granting the power is enough.
		RulesElement* base_rule = UseBaseWeapon(ws, weapon, power);
		RulesElement* ench_rule = UseEnchWeapon(ws, weapon, power);
		return HasWeaponPower(ws, base_rule, ench_rule, power);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool IsBaseElementEquipped(D20Workspace ws, CharLoot* stopPoint, RulesElement * base_elem)
	{
		// Only entries before stopPoint count; a null stopPoint scans the whole list.
		for (CharLoot* ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			if (ins == stopPoint)
			{
				return false;
			}
			// Unclaimed entries (equip_count below 1) cannot count as equipped.
			if (ins->equip_count < 1)
			{
				continue;
			}
			RulesElement* baseElem = UseBaseWeapon(ws, ins, null);
			if (baseElem == base_elem)
			{
				return true;
			}
		}
		return false;
	}

	static void ApplyLootEnchantments(D20Workspace ws)
	{
		// Each equipped entry with a base is examined: a magic-item base, or one whose base or
		// enchantment has a description, leads to the entry being removed.
		for (CharLoot* ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			if (ins->equip_count < 1)
			{
				continue;
			}
			RulesElement* base_elem = UseBaseWeapon(ws, ins, null);
			if (base_elem != null)
			{
				D20Type* base_type = base_elem->type;

				// A base that is not a magic item and has no description keeps its entry.
				if (base_type != ws.db->type_MagicItem && GetLootDescription(ws, base_elem, UseEnchWeapon(ws, ins, null)) == null)
				{
					continue;
				}
			}
			else
			{
				continue;
			}
			
			DeleteLootElement(ws.character, ins);
			// A melee, ranged or bow weapon with quantity left is added back as a plain entry of
			// one.
			if (IsMeleeOrRangedOrBow(ws, base_elem) && ins->quantity > 0)
			{
				CreateLoot(ws, base_elem);
			}
		}
		// Slots are settled again after the removals and additions.
		ForcedClaimLoot(ws);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool CannotUsePower(D20Workspace ws, RulesElement* power)
	{
		// No weapons are passed, so only powers with neither the Weapon nor the Implement keyword
		// are usable; a null power is treated as a Weapon power and so cannot be used.
		if (CanUsePowerWithWeapons(ws, null, null, power))
		{
			return false;
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool HasAbilityScore(D20Workspace ws, char* score)
	{
		uint i = 0;

		for (; i < ws.character->scoreCount; i++)
		{
			// Only as many characters as the stored name has are compared, ignoring case, so a
			// stored "Strength" matches "strength bonus".
			if (_wcsnicmp((char*)ws.character->scoreNames[i], score, wcslen((char*)ws.character->scoreNames[i])) == 0)
			{
				return true;
			}
		}
		return false;
	}

	static void TrimDefenseString(D20Workspace ws, D20PowerStats stats)
	{
		if (stats.defense == null)
		{
			return;
		}
		int i = 0;
		// The defense keeps the text before the first space, comma, carriage return or period:
		// "Reflex, and" becomes "Reflex", and a text with none of these stays whole.
		for(; i < stats.defense.Length; i++ )
		{
			char k = stats.defense[i];
			if (k == ' ' || k == ',' || k == '\r' || k == '.')
			{
				break;
			}
		}
		stats.defense = stats.defense.Substring(0,i);
	}

	static void AppendDamageBonus(D20Workspace ws, D20PowerStats stats, StringTableStr* dmg_str)
	{
		string add_str = null;
		// The bonus goes before the last '+', or before the last '-' when there is no '+'.
		int signIndex = stats.damage.LastIndexOf("+");
		if(signIndex == -1)
		{
			signIndex = stats.damage.LastIndexOf("-");
		}
		add_str = "";
		// 43 and 45 are the codes of '+' and '-'; a bonus without a leading sign gets '+'.
		if (StringTableSetGet(dmg_str)[0] != 43 && StringTableSetGet(dmg_str)[0] != 45)
		{
			add_str = add_str + "+";
		}
		add_str = add_str + new string((char *)StringTableSetGet(dmg_str));
		// With no sign, the bonus is appended: "2[W]" and "-1" give "2[W]-1". With a sign,
		// "1[W]+4" and "2" give "1[W]+2+4".
		if (signIndex == -1)
		{
			stats.damage = stats.damage + add_str;
		}
		else
		{
			stats.damage = stats.damage.Substring(0, signIndex) + add_str + stats.damage.Substring(signIndex);
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	static bool ParseWeaponDamageTag(D20Workspace ws, D20PowerStats stats, int* start, uint* len, bool * beast, bool * offhand)
	{
		* beast = false;
		* offhand = false;
		* start = stats.damage.IndexOf("[W]");
		// "[B]" is searched only when "[W]" is missing, and marks beast damage.
		if(* start == -1)
		{
			*start = stats.damage.IndexOf("[B]");
			if(* start != -1)
			{
				*beast = true;
			}
		}
		if(* start == -1)
		{
			return false;
		}
		* len = 3;
		// The digits in front of the tag are taken in, and len stays unset when no tag is found.
		// For "Deal 3[W] (off-hand weapon) damage", start moves from 6 to 5 and len becomes 4.
		while(* start >0 && iswdigit(stats.damage[* start -1]) != 0)
		{
			(* start)--;
			(*len)++;
		}
		// The 18-character off-hand suffix extends the span, giving len 22 in that example.
		if(stats.damage.Substring(*start +  (int)*len).StartsWith(" (off-hand weapon)"))
		{
			*offhand = true;
			*len += 18;
		}
		return true;
	}

	/// <summary>
	/// Automatic ids start at 1, which keeps 0 free to mean "assign one" in InitializeCharLoot.
	/// </summary>
	internal static uint nextLootID = 1;

	internal static void FreeLootCustomizationCustomSentientPowers(LootCustomization* a)
	{
		// The 32-byte customization keeps no list of custom sentient powers: nothing is held.
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsPairableLoot(D20Workspace ws, RulesElement* elem)
	{
		// A one-handed weapon can be paired with another in the off hand.
		return elem != null && elem->type == ws.StockTypeWeapon() && ItemSlot(ws, elem) == "Main Hand";
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CharacterHoldsElement(D20Workspace ws, RulesElement* elem)
	{
		// Holding is tested with no specific level; a null element or character holds nothing.
		return elem != null && ws.character != null && HasCharLevelFlag(ws.character, elem, null);
	}

	internal static StringTableStr* AppendElementText(StringTableStr* ret, D20Workspace ws, char* name)
	{
		// Names are joined into one list with ", ".
		string text = StringTableSetGet(ret) == null ? "" : StringTableSetToString(ret) + ", ";
		// "Feat A" followed by "Feat B" gives "Feat A, Feat B"; an empty ret gives "Feat B".
		AssignStringRef(ret, text + new string(name), ws.table);
		return ret;
	}

	internal static StringTableStr* AppendElementLabel(StringTableStr* ret, D20Workspace ws, char* name)
	{
		// A label is the name followed by ": ", after any text already there.
		string text = StringTableSetGet(ret) == null ? "" : StringTableSetToString(ret);
		// An empty ret with "Speed" gives "Speed: ".
		AssignStringRef(ret, text + new string(name) + ": ", ws.table);
		return ret;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsElementSlotFree(D20Workspace ws, CharElement* chelem, CharLevel* level, [MarshalAs(UnmanagedType.U1)] bool arms_slot)
	{
		// An element of an equipped entry must not share its slot with an entry equipped before it.
		for (CharLoot* ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			// Only the first entry whose base or enchantment is chelem decides; an element in no
			// entry is free. The level argument is not read.
			if (ins->base_elem == chelem || ins->enchant_elem == chelem)
				return !IsLootClaimed(ws, ins, arms_slot) || CanClaimLoot(ws, ins, ins->equip_count, ins);
		}
		return true;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLootClaimed(D20Workspace ws, CharLoot* loot)
	{
		// An entry claims its slot when something of it is equipped.
		return loot != null && loot->equip_count > 0 && GetLootItemSlot(ws, loot) != "";
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLootClaimed(D20Workspace ws, CharLoot* loot, [MarshalAs(UnmanagedType.U1)] bool arms_slot_used)
	{
		// With the arms slot unused, an entry worn on the arms does not count.
		return IsLootClaimed(ws, loot) && (arms_slot_used || GetLootItemSlot(ws, loot) != "Arms");
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool EnchantmentFitsBase(D20Workspace ws, RulesElement* loot, RulesElement* enchant, uint mask)
	{
		// The enchantment's "Magic Item Type" names the base's type ("Weapon", "Armor") or "Implement";
		// every slot variant of the mask takes the same bases.
		string kind = enchant == null ? null : ws.RulesElementField(enchant, RULE.MAGIC_ITEM_TYPE);
		// A null enchantment fits any base. Otherwise the kind must equal the base's type name,
		// ignoring case, or be Implement with an implement base: "Weapon" on a base of type Weapon
		// fits.
		return enchant == null || (loot != null && kind != null &&
			(string.Equals(kind, ws.D20TypeName(loot->type), StringComparison.OrdinalIgnoreCase) || (kind == RULE.IMPLEMENT && ws.IsImplement(loot))));
	}

	internal static RulesElement* ResolveLoot(CharLoot* loot)
	{
		// Null-safe, so callers can pass a missing entry or an entry without a base.
		return loot == null || loot->base_elem == null ? null : rules_element(loot->base_elem);
	}

	internal static RulesElement* ResolveLootEnchant(CharLoot* loot)
	{
		return loot == null || loot->enchant_elem == null ? null : rules_element(loot->enchant_elem);
	}

	internal static string GetEnchantedName(D20Workspace ws, RulesElement* @base, RulesElement* ench_elem)
	{
		// "Flaming Weapon +1" on a sword reads "Flaming Sword +1"; an enchantment whose name holds
		// no such word goes in front of the base's name.
		string base_name = @base == null ? null : ws.RulesElementName(@base);
		if (ench_elem == null)
			return base_name ?? "";
		string ret = ws.RulesElementName(ench_elem);
		// The words are tried in order weapon, armor, implement, and only the first one found is
		// replaced.
		if (base_name == null || TryInsertBaseName(base_name, ret, ref ret, "weapon") || TryInsertBaseName(base_name, ret, ref ret, "armor") || TryInsertBaseName(base_name, ret, ref ret, "implement"))
			return ret;
		return ret + " " + base_name;
	}

	internal static char* GetLootDescription(D20Workspace ws, RulesElement* @base, RulesElement* enchant)
	{
		// The enchantment's description, else the base's.
		RulesElement* elem = enchant != null ? enchant : @base;
		// The description is the text at +68, where LoadRulesFile stores Flavor.
		return elem == null ? null : GetStringPointer((StringTableStr*)((byte*)elem + 68));
	}

	internal static RulesElement* UseBaseWeapon(D20Workspace ws, CharLoot* weapon, RulesElement* power)
	{
		// The power is not read; the weapon is the entry's base element.
		return ResolveLoot(weapon);
	}

	internal static RulesElement* UseOffhandBaseWeapon(D20Workspace ws, CharLoot* weapon, RulesElement* power)
	{
		return ResolveLoot(weapon);
	}

	internal static RulesElement* UseEnchWeapon(D20Workspace ws, CharLoot* weapon, RulesElement* power)
	{
		return ResolveLootEnchant(weapon);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool PrereqMatches(D20Workspace ws, RulesElement* elem, RulesElement* match)
	{
		// match must be one of the elements named in elem's prerequisites.
		return PrereqMatches(*(Prereq**)((byte*)elem + 80), match);
	}

	internal static RulesElement* FindMagicalEnchantment(D20Workspace ws, RulesElement* @base)
	{
		// A base that stands for an enchanted item names its enchantment in "EnchantEquiv".
		string equiv = @base == null ? null : ws.RulesElementField(@base, RULE.ENCHANT_EQUIV);
		return equiv == null ? null : ws.FindRulesElement(equiv, ws.StockTypeMagicItem());
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasWeaponPower(D20Workspace ws, RulesElement* base_rule, RulesElement* ench_rule, RulesElement* power)
	{
		// A null power is never granted; otherwise either the base or the enchantment may grant
		// it.
		return power != null && (GrantsPower(base_rule, power) || GrantsPower(ench_rule, power));
	}

	internal static void DeleteLootElement(D20Character* character, CharLoot* loot)
	{
		// The entry is unlinked through the link that points to it. An entry not in the list is
		// still destroyed, and its elements are destroyed before the entry is released.
		CharLoot** link = &character->loot.head;
		while (*link != null && *link != loot)
			link = &(*link)->next;
		if (*link != null)
			*link = loot->next;
		if (loot->base_elem != null)
			DestroyCharElement(loot->base_elem, 1u);
		if (loot->enchant_elem != null)
			DestroyCharElement(loot->enchant_elem, 1u);
		ReleaseCharLoot(loot);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsMeleeOrRangedOrBow(D20Workspace ws, RulesElement* @base)
	{
		if (@base == null || @base->type != ws.StockTypeWeapon())
			return false;
		string category = ws.RulesElementField(@base, RULE.WEAPON_CATEGORY) ?? "";
		// The tests are substrings, so "Simple Melee" counts as melee and any group containing
		// "Bow" counts.
		return category.Contains("Melee") || category.Contains("Ranged") || (ws.RulesElementField(@base, RULE.GROUP) ?? "").Contains("Bow");
	}

	internal static void CreateLoot(D20Workspace ws, RulesElement* @base)
	{
		// Adds one unenchanted item of the base.
		ws.AddLoot(@base, null, 1, 0, false);
	}

	internal static void ForcedClaimLoot(D20Workspace ws)
	{
		// In list order, an equipped entry that clashes with one equipped before it is unequipped.
		for (CharLoot* ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			// CanClaimLoot with stop set to the entry itself only looks at earlier entries. For
			// two equipped main-hand swords, the first keeps its slot and the second is set to 0;
			// an entry with equip_count 2 is also unequipped.
			if (ins->equip_count > 0 && !CanClaimLoot(ws, ins, ins->equip_count, ins))
				ins->equip_count = 0;
			// isEquipped is refreshed for every entry, including ones already unequipped.
			ins->isEquipped = ins->equip_count > 0;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CanUsePowerWithWeapons(D20Workspace ws, CharLoot* mainhand, CharLoot* offhand, RulesElement* power)
	{
		// A power with the Weapon keyword needs a weapon in hand, one with Implement an implement;
		// other powers need neither. No power asks for a weapon.
		string keywords = power == null ? RULE.WEAPON : ws.RulesElementField(power, RULE.KEYWORDS) ?? "";
		// Keyword tests are case-insensitive substrings, so "Arcane, Implement" counts as an
		// Implement power, and a power with both keywords may use either kind of item.
		bool weapon = keywords.IndexOf(RULE.WEAPON, StringComparison.OrdinalIgnoreCase) >= 0;
		bool implement = keywords.IndexOf(RULE.IMPLEMENT, StringComparison.OrdinalIgnoreCase) >= 0;
		if (!weapon && !implement)
			return true;
		RulesElement* main = UseBaseWeapon(ws, mainhand, power), off = UseOffhandBaseWeapon(ws, offhand, power);
		return (weapon && ((main != null && main->type == ws.StockTypeWeapon()) || (off != null && off->type == ws.StockTypeWeapon()))) ||
			(implement && ((main != null && ws.IsImplement(main)) || (off != null && ws.IsImplement(off))));
	}

	internal static char* GetImplementKitType(D20Workspace ws, RulesElement* item)
	{
		// The item's "Implement" specific: "Wand", "Staff", "Holy Symbol", "Ki Focus", ...
		for (int i = 0; item != null && i < *(int*)((byte*)item + 100); i++)
		{
			if (string.Equals(GetStringValue(*(StringTableStr**)((byte*)item + 104) + i), RULE.IMPLEMENT, StringComparison.OrdinalIgnoreCase))
				return GetStringPointer(*(StringTableStr**)((byte*)item + 108) + i);
		}
		return null;
	}

	internal static CharLoot* FindLootByID(D20Workspace ws, CharLootID lootID, CharLoot* first)
	{
		if (lootID == null)
			return null;
		RulesElement* @base = lootID.GetBase(ws), enchant = lootID.GetEnchant(ws);
		// Both pointers must match; an id without an enchantment matches only entries without one.
		// The search starts at first, so callers can continue after an earlier hit.
		for (CharLoot* ins = first; ins != null; ins = ins->next)
		{
			if (ResolveLoot(ins) == @base && ResolveLootEnchant(ins) == enchant)
				return ins;
		}
		return null;
	}

	internal static void CharLootSetModified(D20Workspace ws, CharLoot* loot)
	{
		// Bit 0 of the flags marks an entry the user changed.
		loot->flags |= 1;
	}

	internal static string GetLootItemSlot(D20Workspace ws, CharLoot* loot)
	{
		// The base's slot, else the enchantment's (a magic item without a base); "" for none.
		string slot = ItemSlot(ws, ResolveLoot(loot));
		return slot ?? ItemSlot(ws, ResolveLootEnchant(loot)) ?? "";
	}

	internal static string CharLootNoteKey(D20Workspace ws, CharLoot* loot)
	{
		// The note's text string is keyed by the ids (or names) of the base and the enchantment.
		RulesElement* @base = ResolveLoot(loot), enchant = ResolveLootEnchant(loot);
		// A base with id "A" and an enchantment with id "B" give the note prefix followed by
		// "A_B".
		return RULE.USER_NOTE_PREDICATE + LootKey(ws, @base) + (enchant == null ? "" : "_" + LootKey(ws, enchant));
	}

	internal static void CharClearAllLoot(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay)
	{
		// When paying, each entry's price is given back to the carried money.
		while (ws.character->loot.head != null)
		{
			// The head is removed on each pass, so the loop ends with an empty list.
			CharLoot* loot = ws.character->loot.head;
			D20Currency cost = new D20Currency();
			D20Currency money = new D20Currency();
			if (pay && ws.LootCost(ResolveLoot(loot), ResolveLootEnchant(loot), cost) && money.FromString(ws.GetPerLevelString(RULE.CARRIED_MONEY, 0)))
			{
				// Multiplying the cost by minus the quantity and subtracting adds the full price
				// back: a cost of 10 with quantity 2 raises the money by 20. If the cost is
				// unknown or the money text does not parse, the entry is removed without a refund.
				cost.Multiply(-loot->quantity);
				money.Subtract(cost);
				ws.SetPerLevelString(RULE.CARRIED_MONEY, 0, money.ToString());
			}
			DeleteLootElement(ws.character, loot);
		}
	}

	internal static void CharAddTypedLoot(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay, RulesElement* base_elem, RulesElement* enchant_elem, int num)
	{
		// Forwards to AddLootItem with the same arguments.
		AddLootItem(ws, pay, base_elem, enchant_elem, num);
	}

	internal static void AddSimpleWeapons(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay)
	{
		// Each simple weapon the character is proficient with.
		for (RulesElement* weapon = ws.IterateRulesElements(null, ws.StockTypeWeapon()); weapon != null; weapon = ws.IterateRulesElements(weapon, ws.StockTypeWeapon()))
		{
			// One of each proficient simple weapon is added, and paid for when pay is set.
			if ((ws.RulesElementField(weapon, RULE.WEAPON_CATEGORY) ?? "").Contains("Simple") && IsProficient(ws, weapon))
				AddLootItem(ws, pay, weapon, null, 1);
		}
	}

	internal static RulesElement* GetDefaultLootElement(D20Workspace ws, [MarshalAs(UnmanagedType.U1)] bool pay)
	{
		// The first body armor the character is proficient with (and, when paying, can afford).
		for (RulesElement* armor = ws.IterateRulesElements(null, ws.StockTypeArmor()); armor != null; armor = ws.IterateRulesElements(armor, ws.StockTypeArmor()))
		{
			if (ItemSlot(ws, armor) == RULE.ARMOR && IsProficient(ws, armor) && (!pay || CanAddLoot(ws, armor, null)))
				return armor;
		}
		return null;
	}

	internal static CharLoot* FindDefaultWeapon(D20Workspace ws, RulesElement* power)
	{
		// The first equipped item the power can use, a ranged weapon first for a ranged power and
		// any other weapon first for the rest.
		bool ranged = power != null && (ws.RulesElementField(power, RULE.ATTACK_TYPE) ?? "").Contains("Ranged");
		CharLoot* first = null;
		for (CharLoot* ins = ws.character->loot.head; ins != null; ins = ins->next)
		{
			// Only claimed entries the power can use are candidates. With no power, ranged is
			// false, and a Weapon power is assumed, so a weapon is needed.
			if (!IsLootClaimed(ws, ins) || !CanUsePowerWithWeapons(ws, ins, null, power))
				continue;
			// A candidate of the preferred melee or ranged kind is returned at once; otherwise the
			// first candidate is kept as a fallback.
			if ((ws.RulesElementField(ResolveLoot(ins), RULE.WEAPON_CATEGORY) ?? "").Contains("Ranged") == ranged)
				return ins;
			if (first == null)
				first = ins;
		}
		return first;
	}

	internal static RulesElement* FindDefaultPower(D20Workspace ws, CharLoot* weapon, uint flags)
	{
		// The first basic attack the character holds that the weapon can make (any, unarmed), a
		// melee or ranged one first when the flags prefer it.
		RulesElement* first = null;
		for (CharElement* ch = ws.IterateCharElements(null, ws.StockTypePower()); ch != null; ch = ws.IterateCharElements(ch, ws.StockTypePower()))
		{
			RulesElement* power = rules_element(ch);
			// With the unarmed flag, the weapon is not checked at all.
			if (!IsBasicAttack(ws, power) || ((flags & D20Workspace.UNARMED) == 0 && !CanUsePowerWithWeapons(ws, weapon, null, power)))
				continue;
			string attack_type = ws.RulesElementField(power, RULE.ATTACK_TYPE) ?? "";
			// Without either preference flag, nothing returns here, so the result is the first
			// usable basic attack.
			if (((flags & D20Workspace.PREFER_MELEE) != 0 && attack_type.Contains("Melee")) || ((flags & D20Workspace.PREFER_RANGE) != 0 && attack_type.Contains("Ranged")))
				return power;
			if (first == null)
				first = power;
		}
		return first;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSpellbook(D20Workspace ws, CharElement* chelem)
	{
		RulesElement* elem = chelem == null ? null : rules_element(chelem);
		// A name containing "Spellbook" in any case qualifies.
		return elem != null && ws.RulesElementName(elem).IndexOf("Spellbook", StringComparison.OrdinalIgnoreCase) >= 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsBasicAttack(D20Workspace ws, RulesElement* power)
	{
		// A power of the "Basic Attack" category.
		return power != null && Array.Exists(ws.RulesElementCategory(power).Split(','), c => c.Trim() == "Basic Attack");
	}

	internal static string NormalizeComponentLines(string components)
	{
		// One component a line: blank lines and the spaces around each line go.
		return components == null ? null : string.Join("\n", Array.FindAll(Array.ConvertAll(components.Split('\n'), l => l.Trim()), l => l.Length > 0));
	}

	/// <summary>
	/// A new entry at the end of the character's loot list: its base and enchantment are
	/// character elements of their own (not in the character's element list), its weight -1
	/// (computed from the elements).
	/// </summary>
	internal static CharLoot* NewCharLoot(D20Workspace ws, RulesElement* @base, RulesElement* enchant)
	{
		// The id comes from nextLootID, since 0 is passed as useID.
		CharLoot* loot = InitializeCharLoot((CharLoot*)calloc(1, (uint)sizeof(CharLoot)), 0);
		loot->base_elem = InitCharElement((CharElement*)calloc(1, 72), ws.character, @base, null);
		if (enchant != null)
			loot->enchant_elem = InitCharElement((CharElement*)calloc(1, 72), ws.character, enchant, null);
		loot->weight = -1;
		CharLoot** link = &ws.character->loot.head;
		while (*link != null)
			link = &(*link)->next;
		*link = loot;
		return loot;
	}

	/// <summary>
	/// Whether equip items of the entry can be equipped: it needs a slot, one item fills it, and
	/// no other entry equipped before stop (null: anywhere) may hold a clashing slot.
	/// </summary>
	internal static bool CanClaimLoot(D20Workspace ws, CharLoot* loot, int equip, CharLoot* stop)
	{
		string slot = GetLootItemSlot(ws, loot);
		// Equipping nothing always fits, even for an item without a slot.
		if (equip <= 0)
			return true;
		// No slot, or more than one item equipped, cannot be claimed.
		if (slot == "" || equip > 1)
			return false;
		for (CharLoot* ins = ws.character->loot.head; ins != stop; ins = ins->next)
		{
			// The entry itself is skipped, so rechecking an already claimed entry does not clash
			// with itself.
			if (ins != loot && IsLootClaimed(ws, ins) && SlotsClash(slot, GetLootItemSlot(ws, ins)))
				return false;
		}
		return true;
	}

	// A two-handed item fills both hands; any other slot holds one item.
	static bool SlotsClash(string a, string b)
	{
		// "Two Hands" clashes with "Main Hand", "Off-Hand" or another "Two Hands", but not with
		// "Neck". Any other slot clashes only with the same slot, for example two "Ring" items.
		if (a == "Two Hands" || b == "Two Hands")
			return (a == "Two Hands" || a == "Main Hand" || a == "Off-Hand") && (b == "Two Hands" || b == "Main Hand" || b == "Off-Hand");
		return a == b;
	}

	/// <summary>
	/// The element's "Item Slot" specific; a weapon without one goes in the main hand (both
	/// hands when "Hands Required" says two-handed), armor on the body; other items have none.
	/// </summary>
	static string ItemSlot(D20Workspace ws, RulesElement* elem)
	{
		if (elem == null)
			return null;
		string slot = ws.RulesElementField(elem, RULE.ITEM_SLOT);
		if (slot == null && elem->type == ws.StockTypeWeapon())
			slot = (ws.RulesElementField(elem, RULE.HANDS_REQUIRED) ?? "").StartsWith("Two") ? "Two Hands" : "Main Hand";
		if (slot == null && elem->type == ws.StockTypeArmor())
			slot = RULE.ARMOR;
		return slot;
	}

	// A grant rule of the item names the power by id or name.
	static bool GrantsPower(RulesElement* item, RulesElement* power)
	{
		for (InternalRule* rule = item == null ? null : *(InternalRule**)((byte*)item + 96); rule != null; rule = *(InternalRule**)rule)
		{
			// Only grant rules with a name count; that name at +12 is compared with the power's
			// name at 52 and its internal id at 56.
			if (*(int*)((byte*)rule + 4) == D20Workspace.RT_GRANT && GetStringPointer((StringTableStr*)((byte*)rule + 12)) != null &&
				(StringRefsEqual((StringTableStr*)((byte*)rule + 12), (StringTableStr*)((byte*)power + 52)) || StringRefsEqual((StringTableStr*)((byte*)rule + 12), (StringTableStr*)((byte*)power + 56))))
				return true;
		}
		return false;
	}

	/// <summary>
	/// The character is proficient with an item that the category of a Proficiency element it
	/// holds lists.
	/// </summary>
	internal static bool IsProficient(D20Workspace ws, RulesElement* item)
	{
		for (CharElement* ch = ws.IterateCharElements(null, ws.StockTypeProficiency()); ch != null; ch = ws.IterateCharElements(ch, ws.StockTypeProficiency()))
		{
			// Each held Proficiency element's category is tested until one lists the item.
			if (IsInCategory(rules_element(ch), item))
				return true;
		}
		return false;
	}

	internal static string LootKey(D20Workspace ws, RulesElement* elem)
	{
		string id = ws.RulesElementID(elem);
		// An empty internal id falls back to the name, so the key is never built from an empty id.
		return id.Length > 0 ? id : ws.RulesElementName(elem);
	}

	/// <summary>
	/// A bonus list as FreeList frees it: its iterator record at 0, the head node at 20 (linked to
	/// itself when empty), the count at 24, and one StatMax made with @new for each part.
	/// </summary>
	internal static std.StdList* NewBonusList(D20Workspace ws, System.Collections.Generic.List<NameIntPair> parts)
	{
		std.StdList* list = (std.StdList*)@new(28);
		*(std._Aux_cont**)list = InitAuxContainer(AllocateContainerAux((std.ContainerAuxAllocator*)((byte*)list + 4), 1), (std._Container_base_aux*)list);
		// The head node is self-linked on both sides, which is the empty list the FreeList layout
		// expects.
		std.BonusListNodeHost._Node* head = AllocateBonusListNodes((std.BonusListNodeAllocator*)((byte*)list + 8), 1);
		*GetNodeLeftPointer(head) = head;
		*GetNodeRightPointer(head) = head;
		*(std.BonusListNodeHost._Node**)((byte*)list + 20) = head;
		*(int*)((byte*)list + 24) = 0;
		foreach (NameIntPair part in parts)
		{
			// Each node is inserted just right of the head. For parts A then B, walking left from
			// the head gives A, B, head, and walking right gives B, A, head.
			std.BonusListNodeHost._Node* last = *GetNodeRightPointer(head);
			std.BonusListNodeHost._Node* node = AllocateBonusListNodes((std.BonusListNodeAllocator*)((byte*)list + 8), 1);
			std.StatMax* entry = ResetStatMax((std.StatMax*)@new((uint)sizeof(std.StatMax)));
			// The StatMax holds its name handle at 0 and the value at 4.
			AssignStringRef((StringTableStr*)entry, part.Name, ws.table);
			*(int*)((byte*)entry + 4) = part.Value;
			*NodeValueAddress((std.ListNodeBase._Node*)node) = entry;
			*GetNodeLeftPointer(node) = head;
			*GetNodeRightPointer(node) = last;
			*GetNodeLeftPointer(last) = node;
			*GetNodeRightPointer(head) = node;
			*(int*)((byte*)list + 24) += 1;
		}
		return list;
	}

	/// <summary>
	/// The stored value of the workspace's text string number flags (0-based, in the order the
	/// string table holds them), or null when there are fewer.
	/// </summary>
	internal static char* FindWorkspaceString(D20Workspace ws, int index)
	{
		char* str = null;
		// The table is read as 65536 bucket pointers; the search stops at the first bucket that
		// yields a string.
		for (uint i = 0; i < 65536 && str == null; i++)
			str = FindCharString(((StringTableEntryStruct**)ws.table)[i], &index);
		return str;
	}

	static char* FindCharString(StringTableEntryStruct* entry, int* index)
	{
		if (entry == null)
			return null;
		// Each bucket is a tree walked left (0), then right (4), then the entry itself, so
		// children are counted before their parent.
		char* str = FindCharString(*(StringTableEntryStruct**)entry, index);
		if (str == null)
			str = FindCharString(*(StringTableEntryStruct**)((byte*)entry + 4), index);
		// The postfix decrement tests and then lowers index, so index 2 skips two entries that
		// have a string at +24 and returns the third.
		if (str == null && *(CharString**)((byte*)entry + 24) != null && (*index)-- == 0)
			str = (*(CharString**)((byte*)entry + 24))->mStrBp;
		return str;
	}

	/// <summary>
	/// A stored value as the code reads it: RULE.EMPTY_TEXT_STRING stands for an empty text.
	/// </summary>
	internal static char* ResolveWorkspaceString(D20Workspace ws, char* str)
	{
		// The marker becomes a pointer to its own terminator, an empty C string in the same
		// buffer.
		return new string(str) == RULE.EMPTY_TEXT_STRING ? str + wcslen(str) : str;
	}

	/// <summary>
	/// Writes the element as a RulesElement tag: its name, type and internal-id, its Level (that of
	/// the level it is applied at, else the one given, none for 0) and legality="houserule" for a
	/// custom element. An element that fills a choice also names the element whose rule opened the
	/// choice (granter-name: its internal-id, else its name) and the element the choice gives up
	/// (replaces). Flag 1, and a custom element always, adds its fields, its description (Flavor)
	/// and specifics, as a rules file has them; without flag 4 the elements under it follow inside
	/// its tag. An element with no rules element (an open choice) writes nothing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool WriteElement(D20Workspace ws, CharElement* element, int level, D20CharIO io, int indent, int flags)
	{
		RulesElement* elem = rules_element(element);
		// An open choice writes nothing but reports success, so the caller goes on with its
		// siblings.
		if (elem == null)
			return true;
		// An element applied at a level writes that level instead of the one given.
		if (element->mOwnerLevel != null)
			level = element->mOwnerLevel->mLevelNum;
		D20Choice* choice = element->mFirstSelection;
		// The element the choice gives up is kept at +56 of the choice.
		CharElement* lost = choice == null ? null : *(CharElement**)((byte*)choice + 56);
		bool fields = (flags & 1) != 0 || ws.RulesElementCustom(elem), children = (flags & 4) == 0 && element->mFirstChild != null;
		// The && chain stops writing at the first failed write, and ok records that failure.
		bool ok = WriteString(io, new string(' ', indent * 2)) && WriteTagOpen(io, RULE.RULES_ELEMENT) &&
			WriteAttribute(io, RULE.NAME, StrToString((StringTableStr*)((byte*)elem + 52))) &&
			WriteAttribute(io, RULE.TYPE, elem->type == null ? null : ws.D20TypeName(elem->type)) &&
			WriteAttribute(io, RULE.INTERNAL_ID, StrToString((StringTableStr*)((byte*)elem + 56))) &&
			WriteAttribute(io, RULE.LEVEL, level == 0 ? null : level.ToString()) &&
			WriteAttribute(io, RULE.LEGALITY, ws.RulesElementCustom(elem) ? RULE.ILLEGAL : null) &&
			WriteAttribute(io, RULE.GRANTER_NAME, choice == null ? null : LootKey(ws, rules_element(choice->mOwner))) &&
			WriteAttribute(io, RULE.REPLACES, lost == null ? null : LootKey(ws, rules_element(lost)));
		// With neither fields nor children, the tag closes itself.
		if (!fields && !children)
			return ok && WriteLine(io, 0, "/>");
		ok = ok && WriteLine(io, 0, ">");
		if (fields && GetText((StringTableStr*)((byte*)elem + 68)) != null)
			ok = ok && WriteLine(io, indent + 1, "<" + RULE.FLAVOR_TEXT + ">" + EscapeXml(StrToString((StringTableStr*)((byte*)elem + 68))) + "</" + RULE.FLAVOR_TEXT + ">");
		for (int i = 0; fields && i < ws.RulesElementSpecificCount(elem); i++)
			ok = ok && WriteString(io, new string(' ', indent * 2 + 2)) && WriteTagOpen(io, RULE.SPECIFIC) && WriteAttribute(io, RULE.NAME, ws.RulesElementSpecificField(elem, i)) &&
				WriteLine(io, 0, ">" + EscapeXml(ws.RulesElementSpecificValue(elem, i)) + "</" + RULE.SPECIFIC + ">");
		// Children are written one indent deeper with the same flags; this element's level is
		// their fallback level.
		for (CharElement* child = children ? element->mFirstChild : null; child != null; child = child->mNextElem)
			ok = ok && WriteElement(ws, child, level, io, indent + 1, flags);
		return ok && WriteLine(io, indent, "</" + RULE.RULES_ELEMENT + ">");
	}

	/// <summary>
	/// Writes the element's internal rules inside a tag of the given name (with its Level when level
	/// is not 0), each as a rules file spells it, with its name, type, value and comment (note). An
	/// element without rules writes nothing.
	/// </summary>
	internal static bool WriteRules(D20Workspace ws, RulesElement* elem, D20CharIO io, int indent, string tag, int level)
	{
		// Rules are read from the list at +96 in stored order, which is the file's order.
		InternalRule* rule = *(InternalRule**)((byte*)elem + 96);
		if (rule == null)
			return true;
		bool ok = WriteString(io, new string(' ', indent * 2)) && WriteTagOpen(io, tag) && WriteAttribute(io, RULE.LEVEL, level == 0 ? null : level.ToString()) && WriteLine(io, 0, ">");
		for (; rule != null; rule = *(InternalRule**)rule)
		{
			int kind = *(int*)((byte*)rule + 4);
			D20Type* type = *(D20Type**)((byte*)rule + 16);
			// Kinds outside the 9-entry table, or kind 7, are skipped, so a rule from an unknown
			// tag is not written.
			if (kind >= 0 && kind < RuleKindNames.Length && RuleKindNames[kind] != null)
				ok = ok && WriteEmptyTag(io, indent + 1, RuleKindNames[kind], RULE.NAME, StrToString((StringTableStr*)((byte*)rule + 12)),
					RULE.TYPE, kind == 0 ? StrToString((StringTableStr*)((byte*)rule + 576)) : type == null ? null : ws.D20TypeName(type),
					RULE.VALUE, StrToString((StringTableStr*)((byte*)rule + 604)), RULE.NOTE, StrToString((StringTableStr*)((byte*)rule + 8)));
		}
		return ok && WriteLine(io, indent, "</" + tag + ">");
	}
}
