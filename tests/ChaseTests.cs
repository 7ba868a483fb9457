// Tests: the car chase scenes loaded through the start's setups and fed typed input.
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The first chase (ChaseScene_1_Ringhiera) as the start builds it: the road rolls left, the player's car
/// steers from the movement axis, pursuers wait off screen, an obstacle spawner waits ahead.
/// </summary>
[Collection("Engine")]
public class ChaseTests
{
    static CarInput Load()
    {
        Start.Fresh();
        // A first try: the static checkpoint of the last run is dropped, so the intro plays.
        GameFlow_ReturnedToMenu();
        SceneManager.LoadScene("ChaseScene_1_Ringhiera");
        // The police cars of the intro overtake and leave; the player's car is then handed to the player.
        Start.Type("wait 300");
        return GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
    }

    /// <summary>Returning to the menu from a chase forgets the last scene script, as the game does.</summary>
    static void GameFlow_ReturnedToMenu()
    {
        CarSceneRenderer.lastLoadedScriptName = null;
    }

    [Fact]
    public void PlayerCar_IsOnScreenFromTheStart_ThroughThePoliceIntro()
    {
        Start.Fresh();
        GameFlow_ReturnedToMenu();
        SceneManager.LoadScene("ChaseScene_1_Ringhiera");
        Start.Type("wait 1");
        CarInput player = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
        Bounds view = GraphicsHelper.OrthographicBounds(Camera.main);
        for (int frame = 0; frame < 240; frame += 60)
        {
            Assert.True(player.boundaries.bounds.min.x >= view.min.x && player.boundaries.bounds.max.x <= view.max.x);
            Start.Type("wait 60");
        }
    }

    [Fact]
    public void PlayerCar_SteersFromTheAxis_WhileTheRoadScrolls()
    {
        CarInput player = Load();
        CarSceneRenderer chase = Object.FindObjectOfType<CarSceneRenderer>();
        float y = player.GetCenterPosition().y;
        float offset = chase.street.GetComponent<MeshRenderer>().material.mainTextureOffset.x;

        Start.Type("axis Vertical 1");
        Start.Type("wait 30");

        Assert.Equal(CarInput.ControllerMode.HumanPlayer, player.currentMode);
        Assert.True(player.GetCenterPosition().y > y + 0.2f);
        // Rolling left moves the street's texture the other way.
        Assert.True(chase.street.GetComponent<MeshRenderer>().material.mainTextureOffset.x < offset);
    }

    [Fact]
    public void PlayerCar_ShootsAPursuer_ByTypedInput()
    {
        CarInput player = Load();
        // The two lines of the intro conversation; then the gun is handed over.
        Start.Type("press Submit", "wait 60", "press Submit", "wait 120");
        CarInputCrosshairModule gun = player.ShootingModule;
        CarInput pursuer = GameObject.Find("Pursuer_0").GetComponent<CarInput>();
        Assert.True(gun.enabled);

        // The trigger held while mouse moves keep the crosshair on the pursuer (LookX and LookY move it their value in
        // units a second, so sixty times the distance puts it there in a frame).
        Start.Type("hold FireGun");
        for (int i = 0; i < 6; i++)
        {
            Vector3 move = (pursuer.solidArea.bounds.center - gun.aimCrosshair.position) * 60f;
            Start.Type("axis LookX " + move.x.ToString(CultureInfo.InvariantCulture), "axis LookY " + move.y.ToString(CultureInfo.InvariantCulture), "wait 1", "axis LookX 0", "axis LookY 0", "wait 20");
        }
        Start.Type("release FireGun");

        Assert.True(gun.AmmoCount < gun.weaponData.maxAmmo);
        Assert.True(pursuer.Health.Percentage <= 0f);
        Assert.Equal(CarInput.ControllerMode.Static, pursuer.currentMode);
    }

    [Fact]
    public void Pursuer_TwoChaseBulletsASecondApart_DestroyIt()
    {
        CarInput player = Load();
        CarInput pursuer = GameObject.Find("Pursuer_0").GetComponent<CarInput>();
        Assert.True(pursuer.EverEnteredScene);

        // The shot the crosshair module fires once the driver's animation reaches the loop (see FireGun_).
        Vector3 from = player.solidArea.bounds.center;
        BulletManager.instance.Fire(player.gameObject, from, pursuer.solidArea.bounds.center, 20f, BulletManager.BulletType.ChaseBullet, player.solidArea);
        Start.Type("wait 2");
        Assert.Equal(1f - pursuer.bulletDamage, pursuer.Health.Percentage, 3);

        // A second hit inside the invulnerability window is ignored; one after it destroys the car.
        BulletManager.instance.Fire(player.gameObject, from, pursuer.solidArea.bounds.center, 20f, BulletManager.BulletType.ChaseBullet, player.solidArea);
        Start.Type("wait 2");
        Assert.Equal(1f - pursuer.bulletDamage, pursuer.Health.Percentage, 3);
        Start.Type("wait 60");
        BulletManager.instance.Fire(player.gameObject, from, pursuer.solidArea.bounds.center, 20f, BulletManager.BulletType.ChaseBullet, player.solidArea);
        Start.Type("wait 2");
        Assert.True(pursuer.Health.Percentage <= 0f);
        Assert.Equal(CarInput.ControllerMode.Static, pursuer.currentMode);
        Start.Type("wait 300");
        Assert.False(pursuer.gameObject.activeSelf);
    }

    [Fact]
    public void Obstacle_HitsThePlayerCarOnce_DamagingAndPushingItBack()
    {
        CarInput player = Load();
        StreetObstacleSpawner spawner = Object.FindObjectOfType<StreetObstacleSpawner>();
        spawner.transform.position = (Vector3)player.GetCenterPosition() + Vector3.left * 3f;
        spawner.Spawn();
        float x = player.GetCenterPosition().x;

        // The obstacle rolls with the road into the car, then on past it.
        Start.Type("wait 60");
        Assert.Equal(1f - 1f / player.hitPoints / 2.99f, player.Health.Percentage, 3);
        Assert.True(player.GetCenterPosition().x > x);
    }

    [Fact]
    public void Bike_RammedFromAbove_TakesThePlayersCourse()
    {
        CarInput player = Load();
        CarInput bike = Object.Instantiate(Player.ChaseScenes.EnemyBike, Object.FindObjectOfType<CarSceneRenderer>().carsLayer);
        bike.gameObject.SetActive(true);
        bike.transform.position = player.transform.position + Vector3.down * 1.6f;

        // The bike steers up towards the player, who steers down into it: it is sent his way for a while.
        Start.Type("axis Vertical -1", "wait 40");
        Assert.True(bike.currentAxis.y < 0f);
    }

    [Fact]
    public void Metro_ARetryAtTheBoss_LeavesThePlayersTramToDrive()
    {
        Start.Fresh();
        GameFlow_ReturnedToMenu();
        SceneManager.LoadScene("ChaseScene_4_Metro");
        Start.Type("wait 300");
        // Straight to the goal: the boss's tram comes in and its gunmen wreck the player's, which restarts the chase at the boss.
        Object.FindObjectOfType<CarSceneRenderer>().ForceScrollDistance(1000f);
        CarInput tram = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
        for (int frame = 0; frame < 6000 && tram != null; frame++) Start.Step(1);
        Start.Type("wait 120");

        CarInput retry = GameObject.FindGameObjectWithTag(Globals.TagDictionary.PLAYER).GetComponent<CarInput>();
        float x = retry.transform.position.x;
        Start.Type("axis Horizontal -1", "wait 60");
        Assert.True(SceneScript_e1_l4_c0_metro.bossCheckpoint);
        Assert.True(retry.transform.position.x < x - 0.5f);
    }
}
