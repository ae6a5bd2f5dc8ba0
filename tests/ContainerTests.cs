using D20RulesEngine;
using Xunit;

namespace D20RulesEngine.Tests
{
    public unsafe class ContainerTests
    {
        // A container starts with the record through which its iterators reach it.
        static void OwnRecord(void* container)
        {
            *(std._Aux_cont**)container = Module1.InitAuxContainer(Module1.AllocateContainerAux((std.ElementBase*)((byte*)container + 4), 1), (std._Container_base_aux*)container);
        }

        // Links a new StatMax entry in before the head, at the end of the list.
        static void AddBonus(std.StdList* list, StringTableStruct* table, string name, int value)
        {
            std.mg._Node* head = *(std.mg._Node**)((byte*)list + 20);
            std.mg._Node* last = *Module1.GetNodeRightPointer(head);
            std.mg._Node* node = Module1.AllocateTreeNodes((std.ml*)((byte*)list + 8), 1);
            std.StatMax* entry = Module1.ResetStatMax((std.StatMax*)Module1.@new((uint)sizeof(std.StatMax)));
            Module1.AssignStringRef((StringTableStr*)entry, name, table);
            *(int*)((byte*)entry + 4) = value;
            *Module1.NodeValueAddress((std.ListNodeBase._Node*)node) = entry;
            *Module1.GetNodeLeftPointer(node) = head;
            *Module1.GetNodeRightPointer(node) = last;
            *Module1.GetNodeLeftPointer(last) = node;
            *Module1.GetNodeRightPointer(head) = node;
            *(int*)((byte*)list + 24) += 1;
        }

        [Fact]
        public void PowerStatsReadsItsBonusListAndFreesItsLists()
        {
            StringTableStruct* table = Module1.CreateStringTable();
            std.StdList* list = (std.StdList*)Module1.@new(28);
            OwnRecord(list);
            std.mg._Node* head = Module1.AllocateTreeNodes((std.ml*)((byte*)list + 8), 1);
            *Module1.GetNodeLeftPointer(head) = head;
            *Module1.GetNodeRightPointer(head) = head;
            *(std.mg._Node**)((byte*)list + 20) = head;
            *(int*)((byte*)list + 24) = 0;
            AddBonus(list, table, "Power", 2);
            AddBonus(list, table, "Item", 3);
            std.NodeList* keywords = (std.NodeList*)Module1.@new(32);
            OwnRecord(keywords);
            Module1.InitializeListHead(keywords);

            var stats = new D20PowerStats { att_type_max = list, keywords = (std.fu*)keywords };
            Assert.Equal(2u, stats.AttBonusCount());
            Assert.Equal("Item", stats.AttBonusName(1));
            Assert.Equal(3, stats.AttBonus(1));
            Assert.Equal("Power", stats.AttBonusName(0));
            Assert.Equal(2, stats.AttBonus(0));
            Assert.Throws<System.InvalidOperationException>(() => stats.AttBonus(2));
            stats.Dispose();
            Module1.FreeStringTable(table);
        }
    }
}
