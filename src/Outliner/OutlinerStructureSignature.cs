namespace ObjectManager.Outliner;
