using Xunit;

// 硬件类都是单例，测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
