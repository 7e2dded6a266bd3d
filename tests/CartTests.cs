/*
 * Checks that a small cart, built by hand and stepped twice in a level with one guest in the room,
 * moves a valuable within its reach off its spot while leaving one five units away where it was.
 * It also checks that the cart's screen then shows 300, the value of the near valuable only, and
 * that the guest has received event 177. The cart's inCart transform has to be set through a
 * Harmony field reference before any step.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class CartTests : PluginTest
{
    [Fact]
    public void PocketCartParksValuablesInReachAndShowsTheirValue()
    {
        PhotonNetwork.OpenRoom();
        var guest = PhotonNetwork.AddPlayer("Guest");
        RunInLevel();
        new GameObject("Assets").AddComponent<AssetManager>();
        var cart = new GameObject("Pocket Cart", typeof(PhotonView), typeof(PhysGrabCart)).GetComponent<PhysGrabCart>();
        cart.GetComponent<PhotonView>().Allocate();
        cart.isSmallCart = true;
        cart.valueScreen = new GameObject("Screen").AddComponent<ValueScreen>();
        var basket = new GameObject("In Cart").transform;
        basket.SetParent(cart.transform);
        // The basket transform, parented under the cart, is written straight into the cart's
        // inCart field by reference.
        AccessTools.FieldRefAccess<PhysGrabCart, Transform>("inCart")(cart) = basket;
        // Each valuable is a 0.3 unit box on the PhysGrabObject layer worth 300. Only the one 0.5
        // above the cart's origin lies in reach, so the expected total is 300, not 600.
        PhysGrabObject Valuable(Vector3 position)
        {
            var valuable = new GameObject("Valuable", typeof(ValuableObject), typeof(BoxCollider), typeof(PhysGrabObject));
            valuable.layer = LayerMask.NameToLayer("PhysGrabObject");
            valuable.transform.position = position;
            valuable.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            valuable.GetComponent<ValuableObject>().DollarValueSet(300f);
            return valuable.GetComponent<PhysGrabObject>();
        }
        var near = Valuable(new Vector3(0f, 0.5f, 0f));
        var far = Valuable(new Vector3(5f, 0.5f, 0f));

        Engine.Step();
        Engine.Step(); // the screen shows the stored value from the next count on

        Assert.Equal(300, cart.valueScreen.shown);
        Assert.NotEqual(new Vector3(0f, 0.5f, 0f), near.transform.position); // parked away
        // The far valuable must keep its exact position, which shows that only valuables in reach
        // are moved.
        Assert.Equal(new Vector3(5f, 0.5f, 0f), far.transform.position);
        Assert.Contains(guest.Received, received => received.name == "event 177");
    }
}
