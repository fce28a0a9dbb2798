using Xunit;
public class Smoke { [Fact] public void Runs() { Assert.NotNull(new AIStudio.Services.Database.ChatHistoryEntity()); } }
