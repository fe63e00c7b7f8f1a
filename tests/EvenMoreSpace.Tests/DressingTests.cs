/*
 * Checks the scenery added to extra plots after one plot is bought. Each test writes [Visuals]
 * entries before loading, buys a plot through the persistent mole, and counts active sprite
 * children under the plug-in's container objects. The tests cover the entries on, every entry off,
 * and only the backdrop mirror off.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.U2D;
using Xunit;

namespace EvenMoreSpace.Tests
{
    public class DressingTests : PluginTest
    {
        /// <summary>
        /// Returns 0 when the container does not exist, which is how a bare plot reads. Inactive
        /// children are searched too, but only those active in the hierarchy are counted, so
        /// disabled clones do not inflate the result.
        /// </summary>
        private static int Children(string root, string prefix)
        {
            GameObject found = GameObject.Find(root);
            if (found == null) return 0;
            return found.GetComponentsInChildren<SpriteRenderer>(true).Count(r => r.gameObject.activeInHierarchy && r.name.StartsWith(prefix));
        }

        /// <summary>
        /// Starts from a base with every vanilla plot bought and gives 1000 stone to pay for the
        /// purchase. The mole gets 3 seconds so the purchase can finish.
        /// </summary>
        private void BuyOneExtraPlot()
        {
            GiveWoolhavenWithAllPlots();
            StartBase();
            Inventory.ChangeItemQuantity(InventoryItem.ITEM_TYPE.STONE, 1000, 0);
            Use(PersistentMole, 3f);
        }

        [Fact]
        public void EachDressingEntryDressesTheExtraPlots()
        {
            WriteConfig("[Visuals]", "DuplicateBackgroundDecor = true", "MaxVisualClones = 2");
            BuyOneExtraPlot();

            Assert.True(Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot wall ") > 0);
            Assert.True(Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot backdrop ") > 0);
            Assert.True(Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot backdrop mirror ") > 0);
            // Exactly 3 connector bridges are expected. Decor count matches MaxVisualClones = 2
            // written above.
            Assert.Equal(3, Children("EvenMoreSpace Connector Bridges", "EvenMoreSpace connector "));
            Assert.Equal(2, Children("EvenMoreSpace Background Decor", "EvenMoreSpace decor "));
            SpriteShapeController land = GameObject.Find("Land Sprite Shape").GetComponent<SpriteShapeController>();
            // The spline has 4 points when the entries are off, as the bare test asserts, so more
            // points means ground was added for the extra plot.
            Assert.True(land.spline.GetPointCount() > 4, "the land ground reaches over the extra plot");
            // Bush (5) ends disabled here, while the bare test with every entry off leaves it
            // enabled. Lantern Post must stay visible in both.
            Assert.False(GameObject.Find("Bush (5)").GetComponent<SpriteRenderer>().enabled);
            Assert.True(GameObject.Find("Lantern Post").GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void WithEveryDressingEntryOffTheExtraPlotsStayBare()
        {
            WriteConfig("[Visuals]", "CreateGroundVisuals = false", "ClearConnectorScenery = false", "GenerateVanillaPlotWalls = false",
                "GenerateVanillaPlotBackdrop = false", "DuplicateConnectorBridge = false");
            BuyOneExtraPlot();

            // The shorter prefix "EvenMoreSpace plot" matches walls, backdrops and mirrors in one
            // count.
            Assert.Equal(0, Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot"));
            Assert.Equal(0, Children("EvenMoreSpace Connector Bridges", "EvenMoreSpace connector "));
            // Decor stays at 0 without being switched off here, because DuplicateBackgroundDecor
            // is written as false by default.
            Assert.Equal(0, Children("EvenMoreSpace Background Decor", "EvenMoreSpace decor "));
            Assert.Equal(4, GameObject.Find("Land Sprite Shape").GetComponent<SpriteShapeController>().spline.GetPointCount());
            Assert.True(GameObject.Find("Bush (5)").GetComponent<SpriteRenderer>().enabled);
        }

        [Fact]
        public void BackdropIsNotMirroredWhenItsEntryIsOff()
        {
            WriteConfig("[Visuals]", "MirrorPlotBackdrop = false");
            BuyOneExtraPlot();

            Assert.True(Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot backdrop ") > 0);
            Assert.Equal(0, Children("EvenMoreSpace Plot Walls", "EvenMoreSpace plot backdrop mirror "));
        }
    }
}
